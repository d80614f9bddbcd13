// Stand-in for Unity's uGUI, EventSystem, UnityEvent and TextMeshPro components: plain holders of
// their state (text, sprite, colour, navigation, selection, listeners); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();
        public void RemoveAllListeners() => listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToList()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToList()) call(arg0); }
    }
}

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        /// <summary>The outermost canvas above this one (itself when there is none).</summary>
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
    }

    public class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }

        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }

        /// <summary>Moves the selection, telling the old and new Selectables.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // Unlike Unity, a call made while a selection is already under way is dropped without
            // the error Unity logs. The new object is already current when the old one's
            // Selectables hear of their deselection. Only Selectable components are told, not
            // every select or deselect handler on the object.
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                GameObject previous = currentSelectedGameObject;
                currentSelectedGameObject = selected;
                if (previous) foreach (UI.Selectable s in previous.GetComponents<UI.Selectable>()) s.Selected(false);
                if (selected) foreach (UI.Selectable s in selected.GetComponents<UI.Selectable>()) s.Selected(true);
            }
            finally { alreadySelecting = false; }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Scrollbar : Selectable { [field: SerializeField] public float value { get; set; } }

    public class Selectable : EventSystems.UIBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Only the component's own flag counts here, whereas Unity's Selectable is also not
        /// interactable when a CanvasGroup above it forbids interaction.
        /// </summary>
        public bool IsInteractable() => interactable;
        internal virtual void Selected(bool on) { }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        /// <summary>
        /// No pointer or submit input reaches this stub, so onClick runs only when invoked
        /// directly. A copy also carries every listener across, where Unity's Instantiate keeps
        /// only persistent listeners and not those added by AddListener.
        /// </summary>
        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A copied button keeps the click handlers set up on its original, as a prefab's do.
        internal override void StandInCopyState(Component to, Dictionary<object, object> map) => ((Button)to).onClick.listeners.AddRange(onClick.listeners);
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
        [SerializeField] float normalized = 1f;
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool vertical { get; set; } = true;

        float Room() => content && (viewport ? viewport : transform as RectTransform) is RectTransform view ? content.rect.height - view.rect.height : 0f;
        /// <summary>1 shows the top of the content, 0 its bottom; setting it moves the content.</summary>
        public float verticalNormalizedPosition
        {
            // When the content fits its view, this returns the last value set, whereas Unity's
            // ScrollRect then answers 0 or 1 from the content and view bounds.
            get { float room = Room(); return room > 0f ? Mathf.Clamp01(1f - content.anchoredPosition.y / room) : normalized; }
            set
            {
                normalized = Mathf.Clamp01(value);
                float room = Room();
                if (room > 0f) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - normalized) * room);
            }
        }
        /// <summary>Nothing scrolls by inertia here, so there is no motion to stop.</summary>
        public void StopMovement() { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        [field: UnityEngine.SerializeField] public string text { get; set; } = "";
        [field: UnityEngine.SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: UnityEngine.SerializeField] public float fontSize { get; set; } = 36f;
        [field: UnityEngine.SerializeField] public bool enableAutoSizing { get; set; }
        public float alpha { get => color.a; set { UnityEngine.Color c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }

        [UnityEngine.SerializeField] string value = "";
        bool focused;
        [field: UnityEngine.SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: UnityEngine.SerializeField] public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        [field: UnityEngine.SerializeField] public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        [field: UnityEngine.SerializeField] public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        [field: UnityEngine.SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        [field: UnityEngine.SerializeField] public UnityEngine.UI.Graphic placeholder { get; set; }
        [field: UnityEngine.SerializeField] public bool shouldActivateOnSelect { get; set; } = true;
        [field: UnityEngine.SerializeField] public bool restoreOriginalTextOnEscape { get; set; } = true;
        /// <summary>The most characters the field keeps; 0 means no limit.</summary>
        [field: UnityEngine.SerializeField] public int characterLimit { get; set; }
        public bool isFocused => focused;

        string Limit(string s) { s ??= ""; return characterLimit > 0 && s.Length > characterLimit ? s.Substring(0, characterLimit) : s; }
        /// <summary>Setting the text tells onValueChanged when it changes.</summary>
        public string text
        {
            get => value;
            set { string next = Limit(value); if (next == this.value) return; this.value = next; onValueChanged.Invoke(next); }
        }
        public void SetTextWithoutNotify(string input) => value = Limit(input);
        /// <summary>
        /// Focus is given at once here, where TMP's input field only marks itself to activate on
        /// its next update.
        /// </summary>
        public void ActivateInputField() => focused = true;
        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
        }
        internal override void Selected(bool on)
        {
            if (on) { onSelect.Invoke(value); if (shouldActivateOnSelect) focused = true; }
            else { DeactivateInputField(); onDeselect.Invoke(value); }
        }
    }
}
