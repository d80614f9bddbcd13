// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout): it draws nothing. A button or toggle
// answers true in the frame after a caller asked to press the control with that label; a press on no drawn control is dropped.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class GUIStandIn
    {
        static readonly HashSet<string> pressed = new HashSet<string>();
        static HashSet<string> pressing = new HashSet<string>();
        /// <summary>Labels drawn in the last frame, for a caller that reads the window.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Presses the control with this label in the next frame's OnGUI.</summary>
        public static void Press(string label) => pressed.Add(label);
        internal static bool Take(string label)
        {
            if (label != null) Drawn.Add(label);
            // A press on a disabled control is used up without effect, as a click on it would be.
            return label != null && pressing.Remove(label) && GUI.enabled;
        }
        static readonly Dictionary<string, float> slid = new Dictionary<string, float>();
        /// <summary>Moves the slider drawn right after the label with this text to the value, the next time it is drawn.</summary>
        public static void Slide(string label, float value) => slid[label] = value;
        internal static float Slider(float value) =>
            Drawn.Count > 0 && GUI.enabled && slid.TryGetValue(Drawn[Drawn.Count - 1], out float to) && slid.Remove(Drawn[Drawn.Count - 1]) ? to : value;
        internal static void Show(string text) { if (text != null) Drawn.Add(text); }
        internal static void Draw(List<MonoBehaviour> behaviours)
        {
            pressing = new HashSet<string>(pressed);
            pressed.Clear();
            Drawn.Clear();
            foreach (MonoBehaviour b in behaviours) if (b.isActiveAndEnabled) b.StandInSend("OnGUI");
        }
    }

    public class GUIStyle { }
    public class GUISkin { public GUIStyle box { get; } = new GUIStyle(); }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Box(Rect position, string text) => GUIStandIn.Show(text);
        /// <summary>Shows the window's title and runs its contents at once.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUIStandIn.Show(text);
            try { func(id); } catch (ExitGUIException) { }
            return clientRect;
        }
    }

    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        /// <summary>Ends the current GUI pass: the rest of the window is skipped until the next frame.</summary>
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static GUILayoutOption ExpandWidth(bool expand) => option;
        public static GUILayoutOption ExpandHeight(bool expand) => option;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => GUIStandIn.Show(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUIStandIn.Take(text);
        /// <summary>Flips the value when the toggle with this label is pressed.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUIStandIn.Take(text) ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Mathf.Clamp(GUIStandIn.Slider(value), Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
    }
}
