// Stand-in for Valheim's character and save parts (PlayerProfile, Game, SaveSystem, FileHelpers, the
// platform's save-data access in Splatform) and its small helpers (Utils, Vector2i, Localization, GuiInputField).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class Utils
{
    /// <summary>The prefab's name: the object's name up to any "(Clone)".</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone < 0 ? name : name.Substring(0, clone)).Trim();
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }
    /// <summary>The save folder under the host's root: "saves" for local files, "saves_cloud" for the cloud.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) =>
        Path.Combine(BepInEx.Paths.GameRootPath, fileSource == FileHelpers.FileSource.Cloud || fileSource == FileHelpers.FileSource.Playfab ? "saves_cloud" : "saves");

    static readonly System.Random uidSource = new System.Random();
    public static long GenerateUID()
    {
        var bytes = new byte[8];
        lock (uidSource) uidSource.NextBytes(bytes);
        return Math.Abs(BitConverter.ToInt64(bytes, 0) >> 1) + 1;
    }
}

public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Playfab }
    /// <summary>The host keeps no cloud storage: every save is local.</summary>
    public static bool CloudStorageSupported => false;
    public static bool LocalStorageSupportedAndAllowed => true;
    /// <summary>
    /// Mounting always succeeds and unmounting does nothing, unlike the game, which mounts and
    /// releases the platform's save storage here.
    /// </summary>
    public static bool Mount(Splatform.SaveDataAccess access) => true;
    public static void Unmount(Splatform.UnmountMode mode) { }
}

public enum SaveDataType { World, Character }

[Flags]
public enum SaveSystemSessionFlags { None = 0, ReadOnly = 1, PlaceboMode = 2 }

public static partial class SaveSystem
{
    public static SaveSystemSessionFlags SessionFlags { get; set; }
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (SessionFlags & flag) == flag && flag != SaveSystemSessionFlags.None;

    /// <summary>True when a save must move to local storage: it sits in a cloud that the host does not have.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool CheckMove(string saveName, SaveDataType dataType, FileHelpers.FileSource source, DateTime lastWriteTime) =>
        source != FileHelpers.FileSource.Local && !FileHelpers.CloudStorageSupported;
}

public enum PlayerStatType { Deaths, Builds, Crafts, ItemsPickedUp, Stackall, PlaceStacks, EnemyKills }

public partial class PlayerProfile
{
    const int Version = 1;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    string m_filename = "";
    long m_playerID;
    string m_playerName = "";
    byte[] m_playerData;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_playerName = m_filename;
        m_fileSource = fileSource == FileHelpers.FileSource.Auto ? FileHelpers.FileSource.Local : fileSource;
        m_playerID = Utils.GenerateUID();
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters", m_filename + ".fch");
    public void IncrementStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] = m_playerStats.TryGetValue(stat, out float value) ? value + amount : amount;

    /// <summary>Stores the player's state (its own Save) as this profile's player data.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives the player this profile's id and name, and its saved state if there is any.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Save()
    {
        // The file keeps only a version, the id, the name, the packed player data and the stats,
        // unlike the game's character file, which also keeps per-world data such as map and spawn
        // points. A real game file is rejected by Load unless its first int equals this Version.
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.ReadOnly) || string.IsNullOrEmpty(m_filename)) return false;
        if (SaveSystem.CheckMove(m_filename, SaveDataType.Character, m_fileSource, DateTime.Now)) m_fileSource = FileHelpers.FileSource.Local;
        string path = GetPath();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(m_playerID);
            pkg.Write(m_playerName);
            pkg.Write(m_playerData != null);
            if (m_playerData != null) pkg.Write(m_playerData);
            pkg.Write(m_playerStats.Count);
            foreach (var stat in m_playerStats) { pkg.Write((int)stat.Key); pkg.Write(stat.Value); }
            string temporary = path + ".new";
            File.WriteAllBytes(temporary, pkg.GetArray());
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
            return true;
        }
        catch (IOException e)
        {
            Debug.LogWarning("Character save failed: " + e.Message);
            return false;
        }
    }

    public bool Load()
    {
        string path = GetPath();
        if (!File.Exists(path)) return false;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(path));
            if (pkg.ReadInt() != Version) return false;
            m_playerID = pkg.ReadLong();
            m_playerName = pkg.ReadString();
            m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
            m_playerStats.Clear();
            int stats = pkg.ReadInt();
            for (int i = 0; i < stats; i++) m_playerStats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
            return true;
        }
        catch (IOException) { return false; }
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_eventRate = 1f;
    static string s_profileFilename = "player";
    static FileHelpers.FileSource s_profileSource = FileHelpers.FileSource.Local;

    PlayerProfile m_playerProfile;

    /// <summary>The character file the next Game loads (or creates).</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileSource = fileSource;
    }

    void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileSource);
        if (!m_playerProfile.Load()) m_playerProfile.Save();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile?.IncrementStat(stat, amount);

    /// <summary>Writes the local player's state into the profile and saves it.</summary>
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>The number of players within 200 m of <paramref name="pos"/> (at least one).</summary>
    public int GetPlayerDifficulty(Vector3 pos)
    {
        int count = 0;
        if (Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, pos) <= 200f) count++;
        if (ZNet.instance)
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                if (Vector3.Distance(peer.m_refPos, pos) <= 200f) count++;
        return Math.Max(1, count);
    }
}

public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");

    /// <summary>
    /// The language is always English, unlike the game, which returns the language the player
    /// chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Replaces each "$word" that has a translation.</summary>
    public string Localize(string text) => text == null ? "" : Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    /// <summary>Localizes, then puts <paramref name="words"/> in place of "$1", "$2", ...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = words.Length; i >= 1; i--) result = result.Replace("$" + i, Localize(words[i - 1]));
        return result;
    }
}

namespace Splatform
{
    public enum SaveDataAccess { SinglePlayer, ZALDAREX }
    public enum UnmountMode { Local, SinglePlayer }

    public readonly struct PlatformUserID : IEquatable<PlatformUserID>
    {
        readonly string id;
        public PlatformUserID(string id) { this.id = id ?? ""; }
        public bool IsValid => !string.IsNullOrEmpty(id);
        public bool Equals(PlatformUserID other) => (id ?? "") == (other.id ?? "");
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => (id ?? "").GetHashCode();
        public override string ToString() => id ?? "";
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; set; }
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; } = new PlatformUser
        {
            PlatformUserID = new PlatformUserID("Steam_" + (76561197960265728UL + (uint)BepInEx.Paths.GameRootPath.GetStableHashCode())),
        };
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}

namespace GUIFramework
{
    /// <summary>The game's input field: a TextMeshPro input field with an on-screen keyboard title.</summary>
    public partial class GuiInputField
    {
        public bool VirtualKeyboardOnActivate { get; set; }
        public string VirtualKeyboardTitle { get; set; } = "";
        /// <summary>
        /// No on-screen keyboard opens; this only activates the input field, and the navigation
        /// toggle below does nothing.
        /// </summary>
        public void OpenKeyboard() => ActivateInputField();
        public void ToggleEventSystemNavigation(bool enabled) { }
    }
}
