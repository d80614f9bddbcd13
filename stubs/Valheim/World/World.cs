// Stand-in for Valheim's world layout and environment (Heightmap biomes, WorldGenerator, EnvMan day/night and weather).
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [System.Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public const float ZoneSize = 64f;
    static readonly Dictionary<(int, int), Heightmap> s_heightmaps = new Dictionary<(int, int), Heightmap>();
    readonly List<(Vector3 center, float radius, bool square)> m_cleared = new List<(Vector3, float, bool)>();

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance.GetBiome(point);
    public Biome GetBiome(Vector3 point) => FindBiome(point);

    static (int, int) Zone(Vector3 point) => (Mathf.FloorToInt(point.x / ZoneSize + 0.5f), Mathf.FloorToInt(point.z / ZoneSize + 0.5f));

    /// <summary>The terrain of the zone holding the point; made when first asked for.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        (int, int) zone = Zone(point);
        if (s_heightmaps.TryGetValue(zone, out Heightmap found) && found) return found;
        var go = new GameObject($"Heightmap {zone.Item1},{zone.Item2}");
        go.transform.position = new Vector3(zone.Item1 * ZoneSize, 0f, zone.Item2 * ZoneSize);
        return s_heightmaps[zone] = go.AddComponent<Heightmap>();
    }

    /// <summary>Marks ground as cleared (a path or road), in a circle or a square.</summary>
    public static void PaintCleared(Vector3 center, float radius, bool square)
    {
        for (float x = -radius; x <= radius + ZoneSize; x += ZoneSize)
            for (float z = -radius; z <= radius + ZoneSize; z += ZoneSize)
            {
                Heightmap map = FindHeightmap(center + new Vector3(Mathf.Min(x, radius), 0f, Mathf.Min(z, radius)));
                if (!map.m_cleared.Contains((center, radius, square))) map.m_cleared.Add((center, radius, square));
            }
    }

    public bool IsCleared(Vector3 point) => m_cleared.Exists(c => c.square
        ? Mathf.Abs(point.x - c.center.x) <= c.radius && Mathf.Abs(point.z - c.center.z) <= c.radius
        : Utils.DistanceXZ(point, c.center) <= c.radius);
}

/// <summary>The ground's collider on the terrain layer: solid below WorldGenerator's height everywhere.</summary>
public sealed class TerrainGround : Collider
{
    static float Height(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    /// <summary>A ray from above hits the ground's top, or the side of a rise it runs into; steps of 1 m across the ground.</summary>
    internal override bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default;
        if (origin.y < Height(origin)) return false;
        Vector3 across = new Vector3(direction.x, 0f, direction.z);
        float step = across.magnitude > 1e-4f ? 1f / across.magnitude : float.PositiveInfinity;
        for (float t = 0f; t < Mathf.Min(maxDistance, 20000f); t += step)
        {
            Vector3 at = origin + direction * t;
            float ground = Height(at), down = direction.y < 0f ? (ground - origin.y) / direction.y : -1f;
            if (at.y < ground) hit = new RaycastHit { point = at, normal = -across.normalized, distance = t, collider = this };
            else if (down >= t && down <= Mathf.Min(t + step, maxDistance))
                hit = new RaycastHit { point = origin + direction * down, normal = Vector3.up, distance = down, collider = this };
            if (hit.collider) return true;
        }
        return false;
    }

    internal override bool Overlaps(Vector3 center, float radius) => center.y - radius < Height(center);
}

/// <summary>The world's biomes lie in rings around the centre: Meadows within 1 km, then Black Forest, Swamp,
/// Mountain, Plains and Mistlands a kilometre each, Ocean to 7 km, then Ash Lands in the south and the Deep North.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance { get; } = new WorldGenerator();

    static readonly Heightmap.Biome[] rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.Ocean };

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float x, float z)
    {
        int ring = (int)(Mathf.Sqrt(x * x + z * z) / 1000f);
        if (ring < rings.Length) return rings[ring];
        return z < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
    }

    /// <summary>The bare land is flat, 2 m above the water; the ocean floor lies 20 m below it.</summary>
    public float GetHeight(float x, float z) => GetBiome(x, z) == Heightmap.Biome.Ocean ? 10f : 32f;

    /// <summary>Lower is denser forest, from 0 to 2.</summary>
    public static float GetForestFactor(Vector3 point) => Mathf.PerlinNoise(point.x * 0.004f, point.z * 0.004f) * 2f;
    public static bool InForest(Vector3 point) => GetForestFactor(point) < 1.15f;
}

public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_alwaysDark;
    public float m_fogDensityDay = 0.001f, m_fogDensityNight = 0.002f;
    public GameObject[] m_psystems = new GameObject[0];
}

/// <summary>Time of day and day count from the network time; the weather is a named environment.</summary>
public partial class EnvMan
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    public Light m_dirLight;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    EnvSetup m_currentEnv;
    string m_forceEnv = "";

    void Awake()
    {
        instance = this;
        if (!m_dirLight)
        {
            var sun = new GameObject("Directional Light");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
        }
        if (m_environments.Count == 0)
        {
            m_environments.Add(new EnvSetup { m_name = "Clear" });
            m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true, m_fogDensityDay = 0.01f, m_fogDensityNight = 0.015f });
            m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_fogDensityDay = 0.04f, m_fogDensityNight = 0.05f });
            m_environments.Add(new EnvSetup { m_name = "Misty", m_psystems = new[] { new GameObject("Mist") }, m_fogDensityDay = 0.02f, m_fogDensityNight = 0.03f });
            m_environments.Add(new EnvSetup { m_name = "SnowStorm", m_psystems = new[] { new GameObject("SnowStorm") }, m_fogDensityDay = 0.03f, m_fogDensityNight = 0.04f });
        }
        m_currentEnv = m_environments[0];
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        m_currentEnv = m_environments.Find(env => env.m_name == m_forceEnv) ?? m_environments[0];
        float day = GetDayFraction();
        float sun = Mathf.Clamp01(Mathf.Sin((day - 0.25f) * Mathf.PI * 2f) + 0.5f);
        m_dirLight.color = Color.white;
        m_dirLight.intensity = m_currentEnv.m_alwaysDark ? 0.1f : Mathf.Lerp(0.15f, 1.2f, sun);
        RenderSettings.fogDensity = Mathf.Lerp(m_currentEnv.m_fogDensityNight, m_currentEnv.m_fogDensityDay, sun);
    }

    static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>The fraction of the current day passed, 0 at midnight.</summary>
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => GetDay(Now);
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
    public bool IsDay() => !IsNightTime();
    bool IsNightTime() { float f = GetDayFraction(); return f < 0.25f || f >= 0.75f; }
    public static bool IsNight() => instance && instance.IsNightTime();
    public static bool IsDaylight() => instance && !instance.IsNightTime() && !instance.GetCurrentEnvironment().m_alwaysDark;
    public static bool IsWet() => instance && instance.GetCurrentEnvironment().m_isWet;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        m_currentEnv = m_environments.Find(e => e.m_name == m_forceEnv) ?? m_environments[0];
    }
}
