/*
 * Moves gamepad focus between a search field, a panel's controls and whatever was selected before
 * the panel took focus. Update runs each frame: it rewrites the placeholder hint when input
 * switches to or from gamepad, lets B step back one level, and enters the controls on a configured
 * button or the left-stick click, which also opens the search keyboard. Active, editing and
 * previousSelection are the shared state. EnterControls sets Active and saves the prior selection,
 * ReturnToControls clears editing, and Release clears all three and passes the saved selection to
 * the leave callback.
 */
using System;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

internal sealed class QuartermasterGamepadFocus
{
    private readonly GuiInputField search;
    private readonly Selectable controls;
    private readonly string placeholderText;
    private readonly string controlsHint;
    private readonly string controlsBinding;
    private readonly bool searchShortcut;
    /// <summary>
    /// Last input mode the placeholder was written for, so the text is rewritten only when the mode
    /// changes.
    /// </summary>
    private bool showedControllerHint;
    /// <summary>
    /// Decides what B does: step back from search to the controls, or release the panel.
    /// </summary>
    private bool editing;
    private GameObject previousSelection;

    internal QuartermasterGamepadFocus(GuiInputField search, Selectable controls, string placeholderText, string controlsHint, string controlsBinding = null, bool searchShortcut = true)
    {
        this.search = search;
        this.controls = controls;
        this.placeholderText = placeholderText;
        this.controlsHint = controlsHint;
        this.controlsBinding = controlsBinding;
        this.searchShortcut = searchShortcut;
    }

    internal bool Active { get; private set; }

    internal void Update(Action enter, Action<GameObject> leave, Func<bool> cancelChoices)
    {
        if (!EventSystem.current || !search.gameObject.activeInHierarchy) return;
        bool controller = ZInput.IsExclusiveGamepadActive() && !ZInput.IsTouchActive();
        if (showedControllerHint != controller)
        {
            showedControllerHint = controller;
            if (search.placeholder is TMP_Text placeholder)
            {
                string controls = ZInput.instance.GetBoundKeyString(controlsHint, true) + " Controls";
                placeholder.text = !controller ? placeholderText : searchShortcut ? ZInput.instance.GetBoundKeyString("JoyLStick", true) + " Search  " + controls : controls;
            }
        }
        // Latches editing once the field gains focus, so B still returns to the controls even
        // after focus has already left the field.
        if (Active && search.isFocused) editing = true;
        // While these overlays are open they own the input, so B and the shortcuts are ignored
        // here.
        if (ZInput.VirtualKeyboardOpen || UnifiedPopup.IsVisible() || Console.IsVisible() || Menu.IsVisible()) return;
        if (Active && ZInput.GetButtonDown("JoyButtonB"))
        {
            ZInput.ResetButtonStatus("JoyButtonB");
            // cancelChoices gets the first claim on B. Only when it returns false does B step
            // back, from search to the controls or, if not editing, out of the panel.
            if (!cancelChoices()) if (editing || search.isFocused) ReturnToControls(); else Release(leave);
            return;
        }
        if (!controller) return;
        bool searchInput = searchShortcut && ZInput.GetButtonDown("JoyLStick");
        // Returns unless the search shortcut or the optional controls binding was pressed this
        // frame.
        if (!searchInput && (controlsBinding == null || !ZInput.GetButtonDown(controlsBinding))) return;
        EnterControls(enter, cancelChoices);
        // Entering first saves the prior selection. Setting editing makes the next B return to the
        // controls rather than release.
        if (searchInput) { editing = true; Select(search); search.OpenKeyboard(); }
    }

    internal void EnterControls(Action enter, Func<bool> cancelChoices)
    {
        EventSystem eventSystem = EventSystem.current;
        if (!eventSystem || !search.gameObject.activeInHierarchy) return;
        // Only the first entry records previousSelection and calls enter. Later calls just cancel
        // choices and reselect the controls.
        if (!Active)
        {
            previousSelection = eventSystem.currentSelectedGameObject;
            Active = true;
            if (enter != null) enter();
        }
        cancelChoices();
        ReturnToControls();
    }

    internal void Release(Action<GameObject> leave = null)
    {
        if (!Active) return;
        Active = false;
        editing = false;
        search.DeactivateInputField();
        search.ToggleEventSystemNavigation(true);
        EventSystem eventSystem = EventSystem.current;
        // Skipped while the event system is already mid-selection, where a nested
        // SetSelectedGameObject call is not allowed.
        if (eventSystem && !eventSystem.alreadySelecting) eventSystem.SetSelectedGameObject(null);
        if (leave != null) leave(previousSelection);
        previousSelection = null;
    }

    private void ReturnToControls()
    {
        editing = false;
        search.DeactivateInputField();
        search.ToggleEventSystemNavigation(true);
        Select(controls);
    }

    internal static void Select(Selectable target)
    {
        EventSystem eventSystem = EventSystem.current;
        if (!eventSystem || eventSystem.alreadySelecting || !CanNavigateTo(target)) return;
        eventSystem.SetSelectedGameObject(target.gameObject);
    }

    /// <summary>
    /// Unlike CanNavigateTo, IsInteractable also honours parent CanvasGroups.
    /// </summary>
    internal static bool Available(Selectable target) => target && target.isActiveAndEnabled && target.IsInteractable();

    internal static void RemoveTemplateHotkey(Selectable clone)
    {
        UIGamePad prompt = clone.GetComponent<UIGamePad>();
        if (!prompt) return;
        prompt.enabled = false;
        // Hides the hint only when it sits under the clone, so a hint object elsewhere is left
        // alone.
        if (prompt.m_hint && prompt.m_hint.transform.IsChildOf(clone.transform)) prompt.m_hint.SetActive(false);
        UnityEngine.Object.Destroy(prompt);
    }

    private static bool CanNavigateTo(Selectable target) => target && target.isActiveAndEnabled && target.interactable;

    /// <summary>
    /// Neighbours that are inactive or not interactable become null, so that direction is blocked
    /// instead of landing on an unusable control.
    /// </summary>
    internal static void SetNavigation(Selectable target, Selectable left = null, Selectable right = null, Selectable up = null, Selectable down = null) =>
        target.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = CanNavigateTo(left) ? left : null, selectOnRight = CanNavigateTo(right) ? right : null, selectOnUp = CanNavigateTo(up) ? up : null, selectOnDown = CanNavigateTo(down) ? down : null };
}
