/*
 * Ties bank commits to the character file through a revision counter. Stage raises a number kept
 * in the player's custom data. The profile is then saved and reloaded, and its stored player data
 * must match byte for byte; only after that does Confirm write the number to a per-player local
 * file. CanInteract refuses bank use when the character carries a lower number than the file,
 * which means an older character save was restored. Per-world revisions are also recorded in
 * custom data and checked against WorldSaveCheckpoint.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace DvergrQuartermaster;

/// <summary>Binds committed bank records to character files that follow Valheim's saving contract.</summary>
internal static class CharacterSaveCheckpoint
{
    private const string Marker = "corvin.dvergrquartermaster.character-save";
    private static readonly FieldInfo SavedPlayerData =
        AccessTools.Field(typeof(PlayerProfile), "m_playerData");

    internal static bool CanSaveLocalCharacter()
        => CanSaveCharacter(true);

    internal static bool CanSaveCharacter(bool localOnly)
    {
        PlayerProfile profile = Game.instance
            ? Game.instance.GetPlayerProfile() : null;
        // Needs a loaded profile with a file name, a local file source when localOnly is set, and
        // a session that is not flagged read-only.
        return profile != null && (!localOnly || profile.m_fileSource == FileHelpers.FileSource.Local) &&
            !string.IsNullOrEmpty(profile.GetFilename()) &&
            !SaveSystem.HasSessionFlag(SaveSystemSessionFlags.ReadOnly);
    }

    internal static bool SaveLocalAndVerify(Player player)
        => SaveAndVerify(player, true);

    internal static bool SaveAndVerify(Player player, bool localOnly)
    {
        if (!CanSaveCharacter(localOnly))
        {
            return false;
        }
        // Staging runs before SavePlayerData, so the raised number is part of the data being
        // saved.
        string path = Stage(player, out long revision);
        if (path == null)
        {
            return false;
        }
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        profile.SavePlayerData(player);
        // If the save or the check fails, the staged number stays ahead of the file, which
        // CanInteract still accepts.
        if (!profile.Save())
        {
            return false;
        }
        // A fresh profile reads the file back, and its m_playerData must equal the saved profile's
        // bytes exactly.
        PlayerProfile verification = new(profile.GetFilename(), profile.m_fileSource);
        bool cloud = profile.m_fileSource == FileHelpers.FileSource.Cloud &&
            FileHelpers.CloudStorageSupported;
        // Cloud profiles need storage mounted for the reload, and it is unmounted in finally
        // whatever the result.
        if (cloud && !FileHelpers.Mount(SaveDataAccess.ZALDAREX))
        {
            return false;
        }

        try
        {
            if (!verification.Load() ||
                SavedPlayerData.GetValue(profile) is not byte[] expected ||
                SavedPlayerData.GetValue(verification) is not byte[] actual ||
                !expected.AsSpan().SequenceEqual(actual))
            {
                return false;
            }
        }
        finally
        {
            if (cloud)
            {
                FileHelpers.Unmount(UnmountMode.Local);
            }
        }
        Confirm(path, revision);
        return true;
    }

    internal static bool CanInteract(Player player)
    {
        if (!QuartermasterPlugin.RecoverHostVault())
        {
            return false;
        }
        try
        {
            Read(player, out long staged, out long confirmed);
            // A staged number equal to or above the confirmed one passes. A lower number, or
            // revision data that cannot be read, ends in the mismatch message.
            if (staged >= confirmed)
            {
                return CanUseWorld(player);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Debug.LogWarning("[Dvergr Banker] Could not read the character checkpoint: " + error.Message);
        }
        player.Message(MessageHud.MessageType.Center,
            "Bank save mismatch. Restore the matching character save.");
        return false;
    }

    private static bool CanUseWorld(Player player)
    {
        // Without an authoritative world or a zone system, the world check is skipped and access
        // is allowed.
        if (!QuartermasterPlugin.CanUseAuthoritativeWorld() || !ZoneSystem.instance)
        {
            return true;
        }
        long world = ZNet.instance.GetWorldUID();
        try
        {
            CheckWorld(player, world, "vault");
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Debug.LogWarning("[Dvergr Banker] World and character checkpoint mismatch: " + error.Message);
            player.Message(MessageHud.MessageType.Center,
                "Bank save mismatch. Restore the world and mod files that match this character.");
            return false;
        }
    }

    internal static SaveRevision WorldRecord(Player player, long world, string component)
    {
        if (!player.m_customData.TryGetValue(WorldMarker(world, component), out string value))
        {
            return default;
        }
        // A present record must parse with a non-zero number and a digest other than "-". An
        // absent record gives the default.
        if (!SaveRevision.TryParse(value, false, out SaveRevision record) ||
            record.Number == 0 || record.Digest == "-")
        {
            throw new InvalidDataException("Invalid " + component + " revision in the character save.");
        }
        return record;
    }

    private static void CheckWorld(Player player, long world, string component)
    {
        SaveRevision record = WorldRecord(player, world, component);
        // Only a positive number is checked, so characters without a record for this world pass.
        if (record.Number > 0)
        {
            WorldSaveCheckpoint.CheckCharacter(world, component, record);
        }
    }

    internal static void ObserveWorld(Player player, string component)
    {
        if (!player || player != Player.m_localPlayer || !QuartermasterPlugin.CanUseAuthoritativeWorld() ||
            !ZoneSystem.instance)
        {
            return;
        }
        Observe(player, ZNet.instance.GetWorldUID(), component,
            WorldSaveCheckpoint.Current(component));
    }

    internal static void Observe(
        Player player,
        long world,
        string component,
        SaveRevision revision)
    {
        if (revision.Number <= 0)
        {
            return;
        }
        string marker = WorldMarker(world, component);
        // The stored number never goes down. With 7 stored, revision 5 is ignored, and revision 7
        // or higher replaces it. A stored value that cannot be parsed is left as it is.
        if (!player.m_customData.TryGetValue(marker, out string value) ||
            SaveRevision.TryParse(value, false, out SaveRevision observed) &&
            revision.Number >= observed.Number)
        {
            player.m_customData[marker] = revision.ToString();
        }
    }

    private static string WorldMarker(long world, string component) =>
        "corvin.dvergrquartermaster.world-save/" +
        world.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + component;

    internal static string Stage(Player player, out long revision)
    {
        string path = Read(player, out long staged, out long confirmed);
        revision = staged;
        if (staged < confirmed)
        {
            return null;
        }
        // checked makes a counter at long.MaxValue throw instead of wrapping to a negative number.
        revision = checked(staged + 1);
        player.m_customData[Marker] =
            revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return path;
    }

    internal static void Confirm(string path, long revision)
    {
        // A file already at or past this revision is left alone.
        if (ReadConfirmed(path) >= revision)
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + ".tmp";
        byte[] bytes = Encoding.ASCII.GetBytes(
            revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes to disk before SaveFileCheckpoint.Replace swaps the
            // temporary file in.
            stream.Flush(true);
        }
        SaveFileCheckpoint.Replace(temporary, path);
    }

    private static string Read(Player player, out long savedRevision, out long lastConfirmed)
    {
        string path = PathFor(player.GetPlayerID());
        savedRevision = player.m_customData.TryGetValue(Marker, out string recorded)
            ? Parse(recorded) : 0;
        lastConfirmed = ReadConfirmed(path);
        return path;
    }

    internal static string PathFor(long actor) => Path.Combine(
        Utils.GetSaveDataPath(FileHelpers.FileSource.Local),
        "DvergrQuartermaster.characters",
        actor.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt");

    internal static long ReadConfirmed(string path)
    {
        try
        {
            // A missing file or directory counts as revision 0, while malformed contents throw
            // InvalidDataException from Parse.
            return Parse(File.ReadAllText(path));
        }
        catch (FileNotFoundException)
        {
            return 0;
        }
        catch (DirectoryNotFoundException)
        {
            return 0;
        }
    }

    private static long Parse(string value)
    {
        // NumberStyles.None accepts digits only, so " 12", "-3" or "12" followed by a newline
        // fail, and so does 0.
        if (!long.TryParse(value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out long revision) || revision <= 0)
        {
            throw new InvalidDataException("Invalid character save revision.");
        }
        return revision;
    }
}
