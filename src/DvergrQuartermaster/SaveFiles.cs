/*
 * Keeps a save file and a hash-linked record of its write history in step, so a load can detect
 * files from the wrong save set or a write that stopped midway. SaveRevision names a generation by
 * number, file digest and chain hash. SaveFileCheckpoint writes to a staged file, advances the
 * SaveHistory, rewrites a small checkpoint text file and only then swaps the staged file in. Its
 * calls must run in order: OpenRead, then AcceptRead, then any number of Write calls.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DvergrQuartermaster
{
    /// <summary>
    /// Identifies one save generation. Number counts writes; Digest is the uppercase hex SHA-256 of
    /// the file, or "-" when there is no file; Chain, when present, links this generation to all
    /// earlier ones through SaveHistory.
    /// </summary>
    internal readonly struct SaveRevision
    {
        internal readonly long Number;
        internal readonly string Digest;
        internal readonly string Chain;

        internal SaveRevision(long number, string digest, string chain = null)
        {
            Number = number;
            Digest = digest;
            Chain = chain;
        }

        /// <summary>
        /// Requires all three parts to be equal, so a chained and an unchained revision never match
        /// even when their digests agree.
        /// </summary>
        internal bool Matches(SaveRevision other)
        {
            return Number == other.Number && Digest == other.Digest && Chain == other.Chain;
        }

        /// <summary>
        /// Accepts only 64 uppercase hex characters, the form that Hash and ToHex produce.
        /// </summary>
        private static bool IsHash(string value)
        {
            return value.Length == 64 &&
                   Array.TrueForAll(value.ToCharArray(),
                                    digit => digit >= '0' && digit <= '9' ||
                                             digit >= 'A' && digit <= 'F');
        }

        /// <summary>
        /// The inverse of ToString. The digest must be a hash, or with allowMissing also the missing
        /// marker "-"; a chain, when present, must be a hash.
        /// </summary>
        internal static bool TryParse(string text, bool allowMissing, out SaveRevision revision)
        {
            revision = default;
            string[] parts = text?.Split(' ');
            // NumberStyles.None rejects signs and padding. A doubled space creates an empty part,
            // which then fails either the part count or the hash test.
            if (parts == null || parts.Length < 2 || parts.Length > 3 ||
                !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long number) ||
                !(IsHash(parts[1]) || allowMissing && parts[1] == "-") ||
                parts.Length == 3 && !IsHash(parts[2]))
            {
                return false;
            }
            revision = new SaveRevision(number, parts[1], parts.Length == 3 ? parts[2] : null);
            return true;
        }

        /// <summary>
        /// Formats as "number digest" or "number digest chain", the same forms TryParse reads back.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(
                Number.ToString(CultureInfo.InvariantCulture),
                " ",
                Digest,
                Chain == null ? string.Empty : " " + Chain);
        }
    }

    // A checkpoint records the last successful write. SHA-256 identifies the
    // historical file; the revision answers which save generation authorized
    // it and lets us recognize an interrupted commit between the two moves.
    internal sealed class SaveFileCheckpoint
    {
        /// <summary>
        /// Recorded in place of a digest when the primary file does not exist.
        /// </summary>
        private const string Missing = "-";
        private readonly string primary;
        private readonly string staged;
        private readonly string checkpoint;
        private readonly string component;
        /// <summary>
        /// The revision the native world save expects; OpenRead refuses a file whose history does
        /// not contain it.
        /// </summary>
        private readonly SaveRevision required;
        /// <summary>
        /// Called with the current revision after AcceptRead and after each committed Write.
        /// </summary>
        private readonly Action<SaveRevision> observe;
        private readonly SaveHistory history;
        /// <summary>
        /// Its Digest stays null until OpenRead has run, and Write checks for that.
        /// </summary>
        private SaveRevision current;
        /// <summary>
        /// The predecessor taken from a two-line checkpoint of an unchained file. Contains compares
        /// against it, and AcceptRead uses it to seed a new history.
        /// </summary>
        private SaveRevision legacyPrevious;
        private bool needsAnchor;
        /// <summary>
        /// Set between checkpointing a new revision and swapping the file in. If the swap throws,
        /// the flag stays set for the next Write to resolve.
        /// </summary>
        private bool unfinishedWrite;

        internal SaveFileCheckpoint(string path, string component,
            SaveRevision required = default, Action<SaveRevision> observe = null)
        {
            primary = Path.GetFullPath(path);
            staged = primary + ".tmp";
            // For a primary at /saves/vault.dat, the staged copy is /saves/vault.dat.tmp, the
            // checkpoint is /saves.checkpoints/vault.dat and the history is
            // /saves.checkpoints/vault.dat.history.
            checkpoint = Path.Combine(Path.GetDirectoryName(primary) + ".checkpoints",
                Path.GetFileName(primary));
            history = new SaveHistory(checkpoint + ".history");
            this.component = component;
            this.required = required;
            this.observe = observe;
        }

        internal SaveRevision Current => current;
        internal SaveRevision NativeRequirement => required;

        /// <summary>
        /// Predicts the chained revision that Write would produce for these bytes, so a caller can
        /// pass it back as Write's expected argument.
        /// </summary>
        internal SaveRevision DescribeNext(byte[] payload)
        {
            using MemoryStream stream = new MemoryStream(payload, false);
            return SaveHistory.Describe(new SaveRevision(checked(current.Number + 1),
                Hash(stream)), current);
        }

        /// <summary>
        /// Tells whether expected lies on this file's history, and a default revision always
        /// passes. When the tip is chained, older revisions are looked up in the history file. For
        /// an unchained tip only the retained predecessor can be compared, so older numbers pass:
        /// with tip 5 and predecessor 4 D, revision 4 D' fails while revision 3 passes.
        /// </summary>
        internal bool Contains(SaveRevision expected)
        {
            if (expected.Digest == null)
            {
                return true;
            }
            if (expected.Number > current.Number)
            {
                return false;
            }
            if (expected.Number == current.Number)
            {
                return current.Digest == expected.Digest &&
                    (expected.Chain == null || current.Chain == expected.Chain);
            }
            if (current.Chain != null)
            {
                return history.Contains(expected);
            }
            if (expected.Chain != null)
            {
                return false;
            }
            return expected.Number != legacyPrevious.Number ||
                legacyPrevious.Digest == null || expected.Digest == legacyPrevious.Digest;
        }

        /// <summary>
        /// Returns the primary opened and rewound, or null when it does not exist, and the caller
        /// owns the stream. Any failed check disposes the stream and throws.
        /// </summary>
        internal FileStream OpenRead(SaveRevision characterRevision = default)
        {
            FileStream stream = File.Exists(primary) ? File.OpenRead(primary) : null;
            try
            {
                if (stream == null && File.Exists(primary + ".bak"))
                {
                    throw new InvalidDataException("The primary " + component +
                        " file is missing while its backup exists. Restore the matching " +
                        component + " save.");
                }
                string actual = stream == null ? Missing : Hash(stream);
                current = new SaveRevision(0L, actual);
                legacyPrevious = default;
                needsAnchor = false;
                // With no checkpoint yet, an existing file starts as revision 0 waiting to be
                // anchored, and a missing file needs nothing.
                if (!File.Exists(checkpoint))
                {
                    needsAnchor = stream != null;
                }
                else
                {
                    // The checkpoint holds the committed revision and, after a Write, its
                    // predecessor on a second line. The two numbers must differ by one unless the
                    // first is 0.
                    string[] lines = File.ReadAllLines(checkpoint);
                    SaveRevision committed = default, oldCommitted = default;
                    if (lines.Length < 1 || lines.Length > 2 ||
                        !SaveRevision.TryParse(lines[0], true, out committed) ||
                        (lines.Length == 2 &&
                         (!SaveRevision.TryParse(lines[1], true, out oldCommitted) ||
                          committed.Number != 0L && committed.Number - 1L !=
                              oldCommitted.Number)))
                    {
                        throw new InvalidDataException("Invalid " + component + " checkpoint.");
                    }
                    // The primary still holds the old generation while the staged file holds the
                    // new one, so fall back to the old revision and let AcceptRead rewrite the
                    // checkpoint.
                    if (oldCommitted.Digest == actual && HasHash(staged, committed.Digest))
                    {
                        // Crash after the primary was moved aside but before
                        // its staged file took the final name.
                        current = oldCommitted;
                        needsAnchor = true;
                    }
                    else if (committed.Digest == actual)
                    {
                        current = committed;
                        // An unchained tip keeps its real predecessor, for Contains and for the
                        // history anchor.
                        if (committed.Chain == null && oldCommitted.Number > 0L &&
                            oldCommitted.Digest != Missing)
                        {
                            legacyPrevious = oldCommitted;
                        }
                    }
                    else
                    {
                        throw new InvalidDataException("The " + component +
                            " file does not match its last save checkpoint. Restore the matching save set.");
                    }
                }
                // Proves the chained tip against the history file before Contains looks anything
                // up in it.
                if (current.Chain != null)
                {
                    history.Open(current);
                }
                if (!Contains(required))
                {
                    throw new InvalidDataException("The " + component +
                        " history does not match the native world save. Restore the matching save set.");
                }
                if (!Contains(characterRevision))
                {
                    throw new InvalidDataException("The " + component +
                        " history does not contain the character's last transaction. Restore the matching save set.");
                }
                // Hash left the stream at position 0, so the caller reads from the start.
                return stream;
            }
            catch
            {
                stream?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Publishes the verified revision. An unversioned existing file becomes revision 1, and an
        /// unchained tip gets a fresh history anchored on it and its predecessor. The checkpoint is
        /// rewritten whenever that happens or recovery changed the revision. A missing file with no
        /// checkpoint stays at 0 "-" and nothing is written.
        /// </summary>
        internal void AcceptRead()
        {
            if (current.Number == 0L && current.Digest != Missing)
            {
                current = new SaveRevision(1L, current.Digest);
                needsAnchor = true;
            }
            if (current.Number > 0L && current.Chain == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(checkpoint));
                current = history.Anchor(current, legacyPrevious);
                needsAnchor = true;
            }
            if (needsAnchor)
            {
                Record(current);
                needsAnchor = false;
            }
            observe?.Invoke(current);
        }

        /// <summary>
        /// Commits the output of serialize as revision current plus one. expected, when given, must
        /// equal the chained revision of the staged bytes, and beforeCommit runs before the
        /// history, checkpoint or primary change. If either check fails, the staged file is deleted
        /// and everything else is left as it was.
        /// </summary>
        internal void Write(Action<Stream> serialize, SaveRevision expected = default,
            Action beforeCommit = null)
        {
            if (current.Digest == null)
            {
                throw new InvalidOperationException("Load the save checkpoint before writing.");
            }
            // An earlier swap threw after the checkpoint had already advanced. If the primary
            // still holds the current bytes, the checkpoint is pointed back at current before this
            // write goes ahead.
            if (unfinishedWrite)
            {
                if (!HasHash(primary, current.Digest))
                {
                    throw new IOException("The " + component +
                        " file changed during an interrupted write. Reload the world before retrying.");
                }
                Record(current);
                unfinishedWrite = false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(primary));
            string actual;
            using (FileStream stream = new FileStream(staged, FileMode.Create,
                FileAccess.ReadWrite, FileShare.None))
            {
                serialize(stream);
                // The data is flushed to disk before hashing, so the recorded digest describes
                // bytes already written.
                stream.Flush(true);
                actual = Hash(stream);
            }
            // checked makes an overflow of the revision number throw instead of wrapping to a
            // negative value.
            SaveRevision revision = new SaveRevision(checked(current.Number + 1), actual);
            try
            {
                if (expected.Digest != null &&
                    !expected.Matches(SaveHistory.Describe(revision, current)))
                {
                    throw new InvalidDataException("The staged " + component +
                        " data does not match the prepared revision.");
                }
                beforeCommit?.Invoke();
            }
            catch
            {
                File.Delete(staged);
                throw;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(checkpoint));
            // Describe the exact bytes in the target before checkpointing.
            // If the history advance fails, the primary stays at its original
            // revision and its original .bak generation remains undisturbed.
            SaveRevision next = history.Advance(current, revision);
            // The two-line checkpoint lets OpenRead recover if the process stops before Replace:
            // it finds the old digest in the primary and the new one in the staged file.
            Record(next, current);
            unfinishedWrite = true;
            try
            {
                // The previous primary becomes the .bak file.
                Replace(staged, primary, primary + ".bak");
            }
            catch (IOException) when (!File.Exists(staged) && HasHash(primary, actual))
            {
                // A previous call after the final move left stale process
                // memory. Its checkpoint is stronger evidence than this cache.
            }
            current = next;
            unfinishedWrite = false;
            observe?.Invoke(current);
        }

        /// <summary>
        /// Writes the next revision and, when previous has a digest, a second line for it. The text
        /// goes to a flushed temp file that is then swapped in with no backup.
        /// </summary>
        private void Record(SaveRevision next, SaveRevision previous = default)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(checkpoint));
            string checkpointTemp = checkpoint + ".tmp";
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(next + "\n" +
                (previous.Digest == null ? string.Empty : previous + "\n"));
            using (FileStream stream = new FileStream(checkpointTemp, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            Replace(checkpointTemp, checkpoint, null);
        }

        /// <summary>
        /// A missing destination is a plain move. Otherwise File.Replace gets three attempts in
        /// all, sleeping 10 ms after each of the first two failures, and retries only while both
        /// files exist. The third failure propagates.
        /// </summary>
        internal static void Replace(string source, string destination, string backup = null)
        {
            if (!File.Exists(destination))
            {
                File.Move(source, destination);
                return;
            }
            // Windows can transiently deny Replace when an explorer, sync
            // agent or antivirus process briefly holds either file. Retry the
            // same direction; never delete the primary as a fallback.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    File.Replace(source, destination, backup);
                    return;
                }
                catch (IOException) when (attempt < 2 &&
                    File.Exists(source) && File.Exists(destination))
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// A missing file matches only the missing marker, and an existing file never matches it.
        /// </summary>
        private static bool HasHash(string path, string expected)
        {
            if (!File.Exists(path))
            {
                return expected == Missing;
            }
            if (expected == Missing)
            {
                return false;
            }
            using FileStream stream = File.OpenRead(path);
            return Hash(stream) == expected;
        }

        /// <summary>
        /// Hashes from the start and rewinds again, returning uppercase hex without separators, the
        /// form IsHash accepts.
        /// </summary>
        private static string Hash(Stream stream)
        {
            stream.Position = 0L;
            using SHA256 sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(stream);
            stream.Position = 0L;
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }

    /// <summary>
    /// The file starts with the number of the first retained revision as 8 little-endian bytes,
    /// followed by one 64-byte row per revision holding its digest and then its chain. Each chain
    /// is the SHA-256 of 72 bytes: the previous chain (zeros for the first row), the revision
    /// number as 8 little-endian bytes, and the digest.
    /// </summary>
    internal sealed class SaveHistory
    {
        private const int HashSize = 32;
        private const int RecordSize = HashSize * 2;
        private readonly string path;
        /// <summary>
        /// The number of the first row. It is set by Open or Anchor, and both Contains and Offset
        /// depend on it.
        /// </summary>
        private long first;

        internal SaveHistory(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Verifies every row from the first one up to tip and throws InvalidDataException for a
        /// short file, a bad range or any mismatch. Rows after tip are not read.
        /// </summary>
        internal void Open(SaveRevision tip)
        {
            using FileStream stream = Read();
            using BinaryReader reader = new BinaryReader(stream);
            if (stream.Length < 8L + RecordSize)
            {
                throw Invalid();
            }
            first = reader.ReadInt64();
            // tip must fall inside the stored rows: with first 4 and a file of 8 + 3 × 64 bytes,
            // tips 4 to 6 are valid.
            if (first <= 0L || tip.Number < first ||
                tip.Number - first >= (stream.Length - 8L) / RecordSize)
            {
                throw Invalid();
            }
            // Bytes 0 to 31 of input hold the predecessor chain and start as zeros; Link fills
            // bytes 32 to 71.
            byte[] input = new byte[72];
            byte[] row = new byte[RecordSize];
            using SHA256 sha = SHA256.Create();
            // Oldest-to-newest walk proves every retained predecessor.
            for (long number = first; ; number++)
            {
                if (reader.Read(row, 0, row.Length) != row.Length)
                {
                    throw Invalid();
                }
                byte[] computed = Link(sha, input, number, row.AsSpan(0, HashSize));
                if (!computed.AsSpan().SequenceEqual(row.AsSpan(HashSize)))
                {
                    throw Invalid();
                }
                if (number == tip.Number)
                {
                    if (ToHex(row, 0) != tip.Digest || ToHex(row, HashSize) != tip.Chain)
                    {
                        throw Invalid();
                    }
                    return;
                }
                // This row's chain becomes the predecessor for the next row.
                computed.CopyTo(input, 0);
            }
        }

        /// <summary>
        /// Called only for revisions older than a tip that Open has proved, so the row exists. A
        /// revision older than the retained range passes only when it carries no chain to check.
        /// </summary>
        internal bool Contains(SaveRevision expected)
        {
            if (expected.Number < first)
            {
                return expected.Chain == null;
            }
            using FileStream stream = Read();
            stream.Position = Offset(expected.Number);
            byte[] row = new byte[RecordSize];
            if (stream.Read(row, 0, row.Length) != row.Length)
            {
                throw Invalid();
            }
            return ToHex(row, 0) == expected.Digest &&
                (expected.Chain == null || ToHex(row, HashSize) == expected.Chain);
        }

        /// <summary>
        /// Starts a new history file with an optional predecessor chained from zeros, then tip
        /// chained to it. With previous 4 and tip 5, first is 4 and the file is 8 + 2 × 64 = 136
        /// bytes. Returns tip with its chain filled in.
        /// </summary>
        internal SaveRevision Anchor(SaveRevision tip, SaveRevision previous)
        {
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                first = previous.Number > 0L ? previous.Number : tip.Number;
                Span<byte> firstBytes = stackalloc byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(firstBytes, first);
                stream.Write(firstBytes);
                if (previous.Number > 0L)
                {
                    previous = WriteRow(stream, previous, default);
                }
                tip = WriteRow(stream, tip, previous);
                stream.Flush(true);
            }
            SaveFileCheckpoint.Replace(temp, path, null);
            return tip;
        }

        /// <summary>
        /// Appends next after the row for current, after checking that row and cutting off any rows
        /// beyond it, such as one left by a write whose swap never completed. A current of zero
        /// starts a new file instead.
        /// </summary>
        internal SaveRevision Advance(SaveRevision current, SaveRevision next)
        {
            if (current.Number == 0L)
            {
                return Anchor(next, default);
            }
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read);
            long offset = Offset(current.Number);
            byte[] row = new byte[RecordSize];
            stream.Position = offset;
            if (stream.Read(row, 0, row.Length) != row.Length ||
                ToHex(row, 0) != current.Digest || ToHex(row, HashSize) != current.Chain)
            {
                throw Invalid();
            }
            long end = offset + RecordSize;
            if (stream.Length > end)
            {
                stream.SetLength(end);
            }
            SaveRevision revision = WriteRow(stream, next, current);
            stream.Flush(true);
            return revision;
        }

        private FileStream Read()
        {
            if (!File.Exists(path))
            {
                throw Invalid();
            }
            return File.OpenRead(path);
        }

        /// <summary>
        /// Gives the byte offset of a revision's row; checked makes a number far out of range throw
        /// rather than wrap.
        /// </summary>
        private long Offset(long number)
        {
            return checked(8L + (number - first) * RecordSize);
        }

        private static SaveRevision WriteRow(Stream stream, SaveRevision revision,
            SaveRevision previous)
        {
            revision = Describe(revision, previous);
            byte[] digest = FromHex(revision.Digest);
            byte[] chain = FromHex(revision.Chain);
            stream.Write(digest, 0, digest.Length);
            stream.Write(chain, 0, chain.Length);
            return revision;
        }

        /// <summary>
        /// Derives revision's chain from previous's chain. Without a previous chain the predecessor
        /// bytes stay zero, as they do for a history's first row.
        /// </summary>
        internal static SaveRevision Describe(SaveRevision revision,
            SaveRevision previous)
        {
            byte[] input = new byte[HashSize * 2 + 8];
            if (previous.Chain != null)
            {
                FromHex(previous.Chain).CopyTo(input, 0);
            }
            byte[] digest = FromHex(revision.Digest);
            using SHA256 sha = SHA256.Create();
            byte[] hash = Link(sha, input, revision.Number, digest);
            return new SaveRevision(revision.Number, revision.Digest, ToHex(hash, 0));
        }

        /// <summary>
        /// Writes the number and digest into input after the caller's 32-byte predecessor, then
        /// hashes all 72 bytes. input is changed in place.
        /// </summary>
        private static byte[] Link(SHA256 sha, byte[] input, long number,
            ReadOnlySpan<byte> digest)
        {
            BinaryPrimitives.WriteInt64LittleEndian(input.AsSpan(HashSize), number);
            digest.CopyTo(input.AsSpan(HashSize + 8));
            return sha.ComputeHash(input);
        }

        /// <summary>
        /// Expects a 64-character hex string and returns its 32 bytes.
        /// </summary>
        private static byte[] FromHex(string hash)
        {
            byte[] bytes = new byte[HashSize];
            for (int index = 0; index < bytes.Length; index++)
            {
                bytes[index] = Convert.ToByte(hash.Substring(index * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Produces uppercase hex without separators, so the result compares equal to Hash output.
        /// </summary>
        private static string ToHex(byte[] bytes, int offset)
        {
            return BitConverter.ToString(bytes, offset, HashSize).Replace("-", string.Empty);
        }

        /// <summary>
        /// One message for every history failure, so callers can handle all of them as a single
        /// InvalidDataException.
        /// </summary>
        private static InvalidDataException Invalid()
        {
            return new InvalidDataException(
                "The Quartermaster save history is missing or does not match its checkpoint. Restore the matching save set.");
        }
    }
}
