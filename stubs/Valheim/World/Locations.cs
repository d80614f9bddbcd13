// Stand-in for Valheim's location spawning (ZoneSystem.SpawnLocation) and the `location` console command.
using UnityEngine;

public partial class ZoneSystem
{
    static readonly Terminal.ConsoleCommand s_locationCommand = new Terminal.ConsoleCommand("location", "[name] spawns a location in front of the player",
        args =>
        {
            ZoneLocation location = args.Length > 1 && instance ? instance.GetLocation(args[1]) : null;
            Player player = Player.m_localPlayer;
            if (location == null || !player) { args.Context.AddString("Missing location " + (args.Length > 1 ? args[1] : "")); return; }
            Vector3 at = player.transform.position + player.transform.forward * 10f;
            instance.SpawnLocation(location, (int)(at.x * 7f + at.z), at, Quaternion.identity, SpawnMode.Full);
        }, isCheat: true);

    /// <summary>Places a location: its prefab at the point (its networked parts get their ZDOs as they wake), then
    /// its dungeons lay out their rooms. Returns the placed root.</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode)
    {
        location.m_prefab.Load();
        try
        {
            GameObject prefab = location.m_prefab.Asset;
            if (!prefab) return null;
            GameObject placed = Instantiate(prefab, pos, rot);
            placed.SetActive(true);
            foreach (DungeonGenerator dungeon in placed.GetComponentsInChildren<DungeonGenerator>())
                dungeon.Generate(seed, mode);
            return placed;
        }
        finally { location.m_prefab.Release(); }
    }
}
