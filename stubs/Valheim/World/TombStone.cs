// Stand-in for Valheim's death and respawn: the local player's grave (TombStone with a Container) takes the bag, and the Game spawns a new player.
using UnityEngine;

public partial class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    string m_ownerName = "";
    long m_ownerUID;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerUID = ownerUID;
    }

    public string GetOwnerName() => m_ownerName;
    public long GetOwner() => m_ownerUID;
}

public partial class Player
{
    public GameObject m_tombstone;

    /// <summary>A grave where the player fell takes the whole bag, if there is anything in it.</summary>
    void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        UnequipAllItems();
        GameObject grave = Instantiate(m_tombstone, transform.position, transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        grave.GetComponent<TombStone>().Setup(m_playerName, GetPlayerID());
    }
}

public partial class Game
{
    /// <summary>Spawns a new local player after the delay (the old one, if dead, is removed).</summary>
    public void RequestRespawn(float delay, bool afterDeath = false) => Invoke(nameof(SpawnPlayer), delay);

    void SpawnPlayer()
    {
        Player old = Player.m_localPlayer;
        Vector3 point = old ? old.transform.position : new Vector3(0f, 31f, 0f);
        if (old) ZNetScene.instance.Destroy(old.gameObject);
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), point, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
    }
}
