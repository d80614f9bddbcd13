// Stand-in for Jotunn's main class: the state a host clears between two runs in one process.
using Jotunn.Managers;

namespace Jotunn
{
    public static partial class Main
    {
        /// <summary>Used by the host before it starts the plug-ins again in the same process: forgets every
        /// custom prefab, piece, item and location, the event handlers and any input block.</summary>
        public static void Reset()
        {
            PrefabManager.Reset();
            ZoneManager.Reset();
            PieceManager.instance = null;
            ItemManager.instance = null;
            GUIManager.blocks = 0;
        }
    }
}
