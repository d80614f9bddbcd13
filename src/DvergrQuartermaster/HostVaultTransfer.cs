/*
 * Saves one pending vault-transfer record to disk, reads it back, and checks a character save for
 * signs that the transfer was applied. Write writes a versioned binary record to a sibling .tmp
 * file, flushes it to disk and passes it to SaveFileCheckpoint.Replace. Read parses the same
 * layout field by field and throws on any record that fails validation, returning null only when
 * the file or its directory is absent. TryReadCharacter loads the named profile and searches its
 * raw player data for the serialized key and transfer id. The field order in Write and Read must
 * stay identical.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Splatform;
using HarmonyLib;

namespace DvergrQuartermaster;

/// <summary>
/// A pending host vault transfer: the acting player, the character profile and its file source, the transfer
/// id, the expected character revision, the save revisions before and after, and the vault payload.
/// </summary>
internal sealed class HostVaultTransfer
{
    // Keep Vault below the 2 GiB array limit.
    private const int MaxBytes = int.MaxValue - 1024;
    /// <summary>
    /// Reflective access to the profile's private raw player-data bytes, which TryReadCharacter
    /// searches.
    /// </summary>
    private static readonly FieldInfo PlayerData = AccessTools.Field(typeof(PlayerProfile), "m_playerData");

    internal long Actor;
    internal string Profile;
    internal FileHelpers.FileSource Source;
    internal Guid Id;
    internal long CharacterRevision;
    internal SaveRevision Before;
    internal SaveRevision After;
    internal byte[] Vault;

    /// <summary>
    /// One key per world id, formatted with the invariant culture so the digits are the same on any
    /// locale.
    /// </summary>
    internal static string Key(long world)
    {
        return "example.dvergrquartermaster.host-vault/" +
            world.ToString(CultureInfo.InvariantCulture);
    }

    internal static HostVaultTransfer Read(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // Files over int.MaxValue bytes are rejected before any field is read.
            if (stream.Length > int.MaxValue)
            {
                throw new InvalidDataException("Invalid pending Quartermaster vault transfer size.");
            }

            using BinaryReader reader = new(stream);
            // Format version 1, the value Write puts first.
            if (reader.ReadInt32() != 1)
            {
                throw new InvalidDataException("Unknown pending Quartermaster vault transfer.");
            }

            HostVaultTransfer transfer = new()
            {
                Actor = reader.ReadInt64(),
                Profile = reader.ReadString(),
                Source = (FileHelpers.FileSource)reader.ReadInt32(),
                Id = new Guid(reader.ReadBytes(16)),
                CharacterRevision = reader.ReadInt64()
            };
            // After must be exactly one revision past Before (5 then 6, for example) and carry a
            // chain; the actor, id, revision, profile name and source are also checked.
            if (transfer.Actor == 0L || transfer.CharacterRevision <= 0L || transfer.Id == Guid.Empty ||
                !ValidProfile(transfer.Profile) ||
                transfer.Source is not (FileHelpers.FileSource.Auto or FileHelpers.FileSource.Local or FileHelpers.FileSource.Cloud) ||
                !SaveRevision.TryParse(reader.ReadString(), false, out transfer.Before) ||
                !SaveRevision.TryParse(reader.ReadString(), false, out transfer.After) ||
                transfer.After.Number - 1L != transfer.Before.Number ||
                transfer.After.Chain is null)
            {
                throw new InvalidDataException("Invalid pending Quartermaster vault transfer.");
            }

            int length = reader.ReadInt32();
            // The length must be positive and equal the bytes left in the file, so truncated
            // records and records with trailing bytes are both rejected.
            if (length <= 0 || length > MaxBytes || length != stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid pending Quartermaster vault payload.");
            }

            transfer.Vault = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes if the stream ends early.
            if (transfer.Vault.Length != length)
            {
                throw new EndOfStreamException("Incomplete pending Quartermaster vault transfer.");
            }

            return transfer;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    internal void Write(string path)
    {
        // Rejects profile names that Read would refuse and payloads above MaxBytes before anything
        // is written.
        if (!ValidProfile(Profile) || Vault.Length > MaxBytes)
        {
            throw new InvalidDataException("Cannot record this Quartermaster vault transfer.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The whole record is written and flushed in the .tmp file before Replace puts it at the
        // real path.
        string temporary = path + ".tmp";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter writer = new(stream))
        {
            writer.Write(1);
            writer.Write(Actor);
            writer.Write(Profile);
            writer.Write((int)Source);
            // Exactly 16 bytes, matching ReadBytes(16) in Read.
            writer.Write(Id.ToByteArray());
            writer.Write(CharacterRevision);
            writer.Write(Before.ToString());
            writer.Write(After.ToString());
            writer.Write(Vault.Length);
            writer.Write(Vault);
            writer.Flush();
            // Flush(true) also flushes operating-system buffers to disk.
            stream.Flush(true);
        }

        SaveFileCheckpoint.Replace(temporary, path);
    }

    /// <summary>
    /// Loads the character profile and reports whether its player data contains this transfer's key and id.
    /// </summary>
    internal bool TryReadCharacter(long world, FileHelpers.FileSource source, out bool applied)
    {
        applied = false;
        // Records whether this call mounted storage, so finally unmounts only what this call
        // mounted.
        bool mounted = false;
        try
        {
            if (source == FileHelpers.FileSource.Cloud && FileHelpers.CloudStorageSupported)
            {
                // Cloud profiles are read through the mounted single-player storage.
                mounted = FileHelpers.Mount(SaveDataAccess.SinglePlayer);
                if (!mounted)
                {
                    return false;
                }
            }

            PlayerProfile profile = new(Profile, source);
            // Returns false when the profile fails to load, belongs to another player, or has no
            // byte data; true means it was read, and applied then reports the search result.
            if (!profile.Load() || profile.GetPlayerID() != Actor ||
                PlayerData.GetValue(profile) is not byte[] data)
            {
                return false;
            }

            // Look for the exact serialized key and transfer id inside the player data.
            ZPackage package = new();
            package.Write(Key(world));
            package.Write(Id.ToString("N"));
            // The id is written in "N" format, 32 hex digits without hyphens; the search matches
            // the exact bytes of both strings in sequence.
            applied = data.AsSpan().IndexOf(package.GetArray()) >= 0;
            return true;
        }
        finally
        {
            if (mounted)
            {
                FileHelpers.Unmount(UnmountMode.SinglePlayer);
            }
        }
    }

    private static bool ValidProfile(string file)
    {
        // Accepts only a bare file name: non-empty, with no directory part and no invalid
        // file-name characters.
        return !string.IsNullOrEmpty(file) && file == Path.GetFileName(file) &&
            file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
