// Stand-in for Valheim's Minimap: the explored fog as bits and a fog texture, and the list of map pins.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Minimap
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public RectTransform m_uiElement;
    }

    public static Minimap instance;

    public int m_textureSize = 512;
    public float m_pixelSize = 48f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_removeRadius = 30f;
    public PinType m_selectedType = PinType.Icon0;

    BitArray m_explored;
    BitArray m_exploredOthers;
    Texture2D m_fogTexture;
    List<PinData> m_pins = new List<PinData>();
    PinData m_namePin;
    bool m_hasGenerated;
    MapMode m_mode = MapMode.Small;
    float m_exploreTimer;
    RectTransform m_pinRoot;

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize) { name = "_Minimap_Fog" };
        var fog = new Color32[m_textureSize * m_textureSize];
        for (int i = 0; i < fog.Length; i++) fog[i] = new Color32(255, 255, 255, 255);
        m_fogTexture.SetPixels32(fog);
        m_fogTexture.Apply();
        m_pinRoot = new GameObject("pin_root", typeof(RectTransform)).GetComponent<RectTransform>();
        m_pinRoot.SetParent(transform, false);
        RegisterConsole();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Start() => m_hasGenerated = true;

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        UpdateExplore(Time.deltaTime, player);
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;
    /// <summary>
    /// This only stores the mode. The game's SetMapMode also shows or hides the small and large map
    /// panels.
    /// </summary>
    public void SetMapMode(MapMode mode) => m_mode = mode;

    /// <summary>Reveals the fog around the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap)) return;
        Explore(player.transform.position, m_exploreRadius);
    }

    public void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    public Vector3 PixelToWorld(int x, int y)
    {
        int half = m_textureSize / 2;
        return new Vector3((x - half) * m_pixelSize, 0f, (y - half) * m_pixelSize);
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        bool changed = false;
        WorldToPixel(p, out int px, out int py);
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && new Vector2(x - px, y - py).magnitude <= r)
                    changed |= Explore(x, y);
        if (changed) m_fogTexture.Apply();
    }

    /// <summary>Marks one pixel explored by this player; true when it was not before.</summary>
    public bool Explore(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_explored[i]) return false;
        m_explored[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(0f, m_fogTexture.GetPixel(x, y).g, 0f, 1f));
        return true;
    }

    /// <summary>Marks one pixel explored by another player; true when it was not before.</summary>
    public bool ExploreOthers(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (m_exploredOthers[i]) return false;
        m_exploredOthers[i] = true;
        m_fogTexture.SetPixel(x, y, new Color(m_fogTexture.GetPixel(x, y).r, 0f, 0f, 1f));
        return true;
    }

    public bool IsExplored(Vector3 p)
    {
        WorldToPixel(p, out int x, out int y);
        int i = y * m_textureSize + x;
        return x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (m_explored[i] || m_exploredOthers[i]);
    }

    // Pins

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_type = type, m_name = name ?? "", m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        pin.m_uiElement = new GameObject("pin", typeof(RectTransform)).GetComponent<RectTransform>();
        pin.m_uiElement.SetParent(m_pinRoot, false);
        m_pins.Add(pin);
        return pin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        m_pins.Remove(pin);
        if (m_namePin == pin) m_namePin = null;
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            if (mustBeVisible && (!pin.m_uiElement || !pin.m_uiElement.gameObject.activeInHierarchy)) continue;
            float d = Utils.DistanceXZ(pos, pin.m_pos);
            if (d < bestDistance) { bestDistance = d; best = pin; }
        }
        return best;
    }

    public bool HavePinInRange(Vector3 pos, float radius) => m_pins.Exists(pin => pin.m_save && Utils.DistanceXZ(pos, pin.m_pos) < radius);

    /// <summary>Adds a saved pin for a discovered place unless the same pin is already there.</summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        if (m_pins.Exists(pin => pin.m_name == name && pin.m_type == type && Utils.DistanceXZ(pos, pin.m_pos) < 1f)) return false;
        AddPin(pos, type, name, true, false);
        return true;
    }

    /// <summary>A double click on the large map adds a pin of the selected type there and asks for its name.</summary>
    public void OnMapDblClick(Vector3 pos)
    {
        if (m_namePin != null) return;
        m_namePin = AddPin(pos, m_selectedType, "", true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string t)
    {
        if (m_namePin == null) return;
        m_namePin.m_name = (t ?? "").Replace('$', ' ').Replace('<', ' ').Replace('>', ' ');
        m_namePin = null;
    }

    public List<PinData> GetPins() => m_pins;
}
