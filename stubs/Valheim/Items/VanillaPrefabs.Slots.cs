// Stand-in for Valheim's vanilla prefabs used by the dedicated slots: the player's grave.
using UnityEngine;

static partial class VanillaPrefabs
{
    static partial void BuildSlots()
    {
        GameObject grave = Net("Player_tombstone");
        Container box = grave.AddComponent<Container>();
        box.m_name = "$piece_tombstone";
        box.m_width = 8;
        box.m_height = 4;
        grave.AddComponent<TombStone>();
        others["Player"].GetComponent<Player>().m_tombstone = grave;
    }
}
