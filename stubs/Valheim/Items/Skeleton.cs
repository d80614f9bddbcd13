// Stand-in for the items, pieces and UI of Valheim (ItemDrop, Inventory, Piece, InventoryGui): type skeleton, filled in by the files beside it.

public partial class ItemDrop : UnityEngine.MonoBehaviour { }
public partial class Inventory { }
public partial class InventoryGui : UnityEngine.MonoBehaviour { }
public partial class InventoryGrid : UnityEngine.MonoBehaviour { }
public partial class InventoryElement : UnityEngine.MonoBehaviour { }
public partial class HotkeyBar : UnityEngine.MonoBehaviour { }
public partial class UITooltip : UnityEngine.MonoBehaviour { }
public partial class UIGroupHandler : UnityEngine.MonoBehaviour { }
public partial class GuiBar : UnityEngine.MonoBehaviour { }
public partial class Hud : UnityEngine.MonoBehaviour { }
public partial class MessageHud : UnityEngine.MonoBehaviour { }
public partial class Container : UnityEngine.MonoBehaviour { }
public partial class StoreGui : UnityEngine.MonoBehaviour { }
public partial class Trader : UnityEngine.MonoBehaviour { }
public partial class CraftingStation : UnityEngine.MonoBehaviour { }
public partial class StationExtension : UnityEngine.MonoBehaviour { }
public partial class Piece : UnityEngine.MonoBehaviour { }
public partial class PieceTable : UnityEngine.MonoBehaviour { }
public partial class WearNTear : UnityEngine.MonoBehaviour { }
public partial class PrivateArea : UnityEngine.MonoBehaviour { }
public partial class Plant : UnityEngine.MonoBehaviour { }
public partial class Pickable : UnityEngine.MonoBehaviour { }
public partial class Smelter : UnityEngine.MonoBehaviour { }
public partial class CookingStation : UnityEngine.MonoBehaviour { }
public partial class Fireplace : UnityEngine.MonoBehaviour { }
public partial class Turret : ShieldGenerator { }
public partial class ShieldGenerator : Fireplace { }
public partial class Sign : UnityEngine.MonoBehaviour { }
public partial class Vagon : UnityEngine.MonoBehaviour { }
public partial class Door : UnityEngine.MonoBehaviour { }
public partial class Switch : UnityEngine.MonoBehaviour { }
public partial class CircleProjector : UnityEngine.MonoBehaviour { }
public partial class EffectArea : UnityEngine.MonoBehaviour { }
public partial class UIInputHandler : UnityEngine.MonoBehaviour { }
public partial class UIGamePad : UnityEngine.MonoBehaviour { }
public partial class ObjectDB : UnityEngine.MonoBehaviour { }
public partial class Recipe : UnityEngine.ScriptableObject { }
public partial class EffectList { }
public partial interface Hoverable { }
public partial interface Interactable { }
public partial class ZNetScene : UnityEngine.MonoBehaviour { }
public partial class ZInput { }
public partial class Terminal : UnityEngine.MonoBehaviour { }
public partial class Console : Terminal { }
public partial class Chat : Terminal { }
public partial class Menu : UnityEngine.MonoBehaviour { }
public partial class BuildUi : UnityEngine.MonoBehaviour { }
public partial class TextInput : UnityEngine.MonoBehaviour { }
