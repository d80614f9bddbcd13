// Stand-in for Valheim's raids (RandEventSystem, RandomEvent): the server rolls events on an interval; a running
// event's spawn rules feed the SpawnSystem while the local player is within its range.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public float m_standaloneInterval;
    public float m_standaloneChance = 100f;
    public bool m_nearBaseOnly;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public string m_startMessage = "";
    public string m_endMessage = "";
    public float m_eventRange = 96f;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    [System.NonSerialized] public Vector3 m_pos;
    [System.NonSerialized] public float m_time;
    [System.NonSerialized] public float m_standaloneTimer;

    public RandomEvent Clone()
    {
        var copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = m_spawn.ConvertAll(spawn => spawn.Clone());
        return copy;
    }
}

public partial class RandEventSystem
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public float m_randomEventRange = 200f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    RandomEvent m_randomEvent;
    RandomEvent m_activeEvent;
    float m_eventTimer;

    void Awake()
    {
        instance = this;
        if (m_events.Count == 0) m_events.AddRange(VanillaPrefabs.Raids);
        ZRoutedRpc.instance?.Register<string, float, Vector3>("SetEvent", RPC_SetEvent);
    }
    void OnDestroy() { if (instance == this) instance = null; }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (ZNet.instance && ZNet.instance.IsServer()) { UpdateRandomEvent(dt); SendCurrentRandomEvent(dt); }
        Player player = Player.m_localPlayer;
        m_activeEvent = m_randomEvent != null && player && Utils.DistanceXZ(player.transform.position, m_randomEvent.m_pos) <= m_randomEvent.m_eventRange ? m_randomEvent : null;
    }

    /// <summary>Ends the running event after its duration; every interval rolls the chance of a new one, and events
    /// with their own interval roll on that.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRandomEvent(float dt)
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += dt;
            if (m_randomEvent.m_time > m_randomEvent.m_duration) ResetRandomEvent();
            return;
        }
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled || ev.m_standaloneInterval <= 0f) continue;
            ev.m_standaloneTimer += dt;
            if (ev.m_standaloneTimer < ev.m_standaloneInterval) continue;
            ev.m_standaloneTimer = 0f;
            if (Random.Range(0f, 100f) <= ev.m_standaloneChance && FindPosition(ev, out Vector3 pos)) { SetRandomEvent(ev, pos); return; }
        }
        m_eventTimer += dt;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (m_eventChance <= 0f || Random.Range(0f, 100f) > m_eventChance) return;
        List<RandomEvent> candidates = m_events.FindAll(ev => ev.m_enabled && ev.m_random && FindPosition(ev, out _));
        if (candidates.Count == 0) return;
        RandomEvent pick = candidates[Random.Range(0, candidates.Count)];
        if (FindPosition(pick, out Vector3 at)) SetRandomEvent(pick, at);
    }

    static bool FindPosition(RandomEvent ev, out Vector3 pos)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            pos = player.transform.position;
            // Only the biome is checked, so m_nearBaseOnly has no effect in this stub, while
            // Valheim places near-base raids only at a player whose base value is high enough.
            if ((WorldGenerator.instance.GetBiome(pos) & ev.m_biome) != Heightmap.Biome.None) return true;
        }
        pos = Vector3.zero;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null && Player.m_localPlayer && !string.IsNullOrEmpty(m_randomEvent.m_endMessage))
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_randomEvent.m_endMessage);
        m_randomEvent = ev?.Clone();
        m_activeEvent = null;
        if (m_randomEvent == null) return;
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        // The start message shows as soon as the event is set, wherever the local player is, while
        // in Valheim it shows when the local player comes into the event's area.
        if (Player.m_localPlayer && !string.IsNullOrEmpty(m_randomEvent.m_startMessage))
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_randomEvent.m_startMessage);
    }

    string m_sentEvent = "";
    float m_sendTimer;

    /// <summary>The server tells every peer the running event when it changes, and its time each second.</summary>
    void SendCurrentRandomEvent(float dt)
    {
        string name = m_randomEvent?.m_name ?? "";
        if ((m_sendTimer += dt) < 1f && name == m_sentEvent) return;
        m_sendTimer = 0f;
        m_sentEvent = name;
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SetEvent", name, m_randomEvent?.m_time ?? 0f, m_randomEvent?.m_pos ?? Vector3.zero);
    }

    void RPC_SetEvent(long sender, string name, float time, Vector3 pos)
    {
        if (ZNet.instance && ZNet.instance.IsServer()) return;
        if (name != (m_randomEvent?.m_name ?? "")) SetRandomEvent(m_events.Find(e => e.m_name == name), pos);
        if (m_randomEvent != null) m_randomEvent.m_time = time;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.Find(e => e.m_name == name);
        if (ev != null) SetRandomEvent(ev, pos);
    }

    public void ResetRandomEvent() => SetRandomEvent(null, Vector3.zero);
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent GetActiveEvent() => m_activeEvent;

    /// <summary>The spawn rules of the event the local player is in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<SpawnSystem.SpawnData> GetCurrentSpawners() => m_activeEvent?.m_spawn;
}
