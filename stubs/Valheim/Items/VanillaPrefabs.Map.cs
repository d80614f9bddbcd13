// Stand-in for the game's vanilla prefabs that the map jobs use: the wooden portal.
using UnityEngine;

static partial class VanillaPrefabs
{
    static partial void BuildMap()
    {
        GameObject portal = Net("portal_wood");
        portal.GetComponent<ZNetView>().m_persistent = true;
        Mesh(Child(portal, "model"), "portal_wood");
        portal.AddComponent<TeleportWorld>();
    }
}
