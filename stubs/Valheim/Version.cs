// Stand-in for Valheim's version information: the game's version and its item data version.
public struct GameVersion : System.IEquatable<GameVersion>
{
    public int m_major, m_minor, m_patch;
    public GameVersion(int major, int minor, int patch) { m_major = major; m_minor = minor; m_patch = patch; }
    public static bool operator ==(GameVersion a, GameVersion b) => a.Equals(b);
    public static bool operator !=(GameVersion a, GameVersion b) => !a.Equals(b);
    public bool Equals(GameVersion o) => m_major == o.m_major && m_minor == o.m_minor && m_patch == o.m_patch;
    public override bool Equals(object o) => o is GameVersion v && Equals(v);
    public override int GetHashCode() => (m_major * 1000 + m_minor) * 1000 + m_patch;
    public override string ToString() => $"{m_major}.{m_minor}.{m_patch}";
}

public static class Version
{
    /// <summary>Versions of the item data layout that Inventory.Save writes.</summary>
    public enum Item { Current = 108 }
    public static readonly Item m_itemDataVersion = Item.Current;
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 31);
}
