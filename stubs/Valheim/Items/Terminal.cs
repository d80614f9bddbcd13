// Stand-in for Valheim's console (Terminal, ConsoleCommand, Console, Chat) and ZInput: registered commands run when a line is typed; input reports what a caller set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>A console command: registered under its name when created.</summary>
    public partial class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly bool IsCheat;
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    /// <summary>A typed line split into words; word 0 is the command.</summary>
    public partial class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Every line the terminal has printed, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    /// <summary>Called with each printed line (the host writes them to standard output).</summary>
    public static Action<string> Printed;

    public void AddString(string text)
    {
        foreach (string line in (text ?? "").Split('\n'))
        {
            m_chatBuffer.Add(line);
            Printed?.Invoke(line);
        }
    }

    /// <summary>Runs a typed line: the command named by its first word gets the line; an unknown name is reported.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Command failed: " + e.Message); Debug.LogException(e); }
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    bool m_visible;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void SetVisible(bool visible) => m_visible = visible;
}

public partial class Chat : Terminal
{
    public static Chat instance;
    bool m_focused;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
    public void SetFocus(bool focused) => m_focused = focused;
}

/// <summary>The game's input layer: keys come from UnityEngine.Input; named buttons are held or pressed by a caller.</summary>
public partial class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public UnityEngine.InputSystem.InputAction ButtonAction = new UnityEngine.InputSystem.InputAction();
    }

    public static ZInput instance = new ZInput();
    static readonly Dictionary<string, ButtonDef> buttons = new Dictionary<string, ButtonDef>();
    static readonly HashSet<string> held = new HashSet<string>();
    static readonly Dictionary<string, int> pressed = new Dictionary<string, int>();
    static readonly Dictionary<string, int> reset = new Dictionary<string, int>();
    static readonly Dictionary<string, string> keyboardDefaults = new Dictionary<string, string>
    {
        { "Use", "E" }, { "Inventory", "Tab" }, { "AutoPickup", "V" }, { "Jump", "Space" }, { "Run", "LeftShift" }, { "Hide", "R" },
    };

    /// <summary>
    /// Gamepad, touch, virtual keyboard and left stick are fixed at off or zero in this stub,
    /// unlike the game, where they follow the device in use, so only keyboard keys and named
    /// buttons reach a caller.
    /// </summary>
    public static bool VirtualKeyboardOpen => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static bool IsTouchActive() => false;
    public static Vector2 GetJoyLeftStick() => Vector2.zero;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    /// <summary>Holds or releases a named button; a press is seen as down in the next frame.</summary>
    public static void SetButton(string name, bool down)
    {
        if (down && held.Add(name)) pressed[name] = Time.frameCount + 1;
        if (!down) held.Remove(name);
        reset.Remove(name);
    }

    static bool Swallowed(string name) => reset.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static bool GetButton(string name) => !Swallowed(name) && (held.Contains(name) || KeyOf(name) is { } key && Input.GetKey(key));

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) =>
        !Swallowed(name) && ((pressed.TryGetValue(name, out int frame) && frame == Time.frameCount) || KeyOf(name) is { } key && Input.GetKeyDown(key));

    public static bool GetButtonUp(string name) => !held.Contains(name) && KeyOf(name) is { } key && Input.GetKeyUp(key);

    /// <summary>Swallows the button until it is pressed anew.</summary>
    public static void ResetButtonStatus(string name)
    {
        pressed.Remove(name);
        reset[name] = Time.frameCount;
    }

    static KeyCode? KeyOf(string name) =>
        keyboardDefaults.TryGetValue(name, out string key) && Enum.TryParse(key, out KeyCode code) ? code : (KeyCode?)null;

    public ButtonDef GetButtonDef(string name)
    {
        if (buttons.TryGetValue(name, out ButtonDef def)) return def;
        if (!keyboardDefaults.TryGetValue(name, out string key)) return null;
        def = new ButtonDef { Name = name };
        def.ButtonAction.bindings.Add(new UnityEngine.InputSystem.InputBinding { effectivePath = "<Keyboard>/" + key });
        return buttons[name] = def;
    }

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false) =>
        keyboardDefaults.TryGetValue(name, out string key) ? key : emptyStringOnMissing ? "" : name;
}

namespace UnityEngine.InputSystem
{
    /// <summary>Stand-in for the input system's action: its bindings.</summary>
    public class InputAction
    {
        /// <summary>
        /// Bindings are a plain list here that a caller fills directly; Unity's InputAction exposes
        /// them as a read-only array and adds them through AddBinding.
        /// </summary>
        public readonly List<InputBinding> bindings = new List<InputBinding>();
    }

    public struct InputBinding
    {
        /// <summary>
        /// A writable field in this stub; in Unity's Input System effectivePath is a read-only
        /// property that gives the override path when one is set, else the path.
        /// </summary>
        public string effectivePath;
    }
}
