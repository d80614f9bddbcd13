// Stand-in for the network and save parts of Valheim (ZNet, ZDO, ZPackage, saves): type skeleton, filled in by the files beside it.

public partial class ZPackage { }
public partial class ZNet : UnityEngine.MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZDOMan { }
public partial class World { }
public partial class ZRpc { }
public partial class ZRoutedRpc { }
public partial class ZNetView : UnityEngine.MonoBehaviour { }
public partial class ZoneSystem : UnityEngine.MonoBehaviour { }
public partial class PlayerProfile { }
public static partial class SaveSystem { }
public static partial class FileHelpers { }
public partial class Game : UnityEngine.MonoBehaviour { }
public partial struct Vector2i { }
public static partial class Utils { }
public partial class Localization { }
namespace GUIFramework { public partial class GuiInputField : TMPro.TMP_InputField { } }
