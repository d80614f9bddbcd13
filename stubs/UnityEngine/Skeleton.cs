// Stand-in for Unity's rendering, audio, physics and UI types: type skeleton, filled in by the files beside it.
namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class Material : Object { }
    public partial class Shader : Object { }
    public partial class Sprite : Object { }
    public partial class SpriteRenderer : Renderer { }
    public partial class Animator : Behaviour { }
    public partial class AudioClip : Object { }
    public partial class AudioSource : Behaviour { }
    public partial struct RaycastHit { }
    public partial class Rigidbody : Component { }
    public partial class MeshCollider : Collider { }
    public partial class Light : Behaviour { }
    public partial class ParticleSystemForceField : Behaviour { }
    public partial struct CombineInstance { }
    public partial class CanvasGroup : Behaviour { }
}
namespace UnityEngine.EventSystems { public partial class UIBehaviour : MonoBehaviour { } public partial class EventSystem : UIBehaviour { } }
namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour { }
    public partial class Image : Graphic { }
    public partial class Selectable : EventSystems.UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class ScrollRect : EventSystems.UIBehaviour { }
    public partial struct Navigation { }
}
namespace TMPro { public partial class TMP_Text : UnityEngine.UI.Graphic { } }
