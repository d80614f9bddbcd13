// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout): it draws nothing. A button or toggle
// answers true in the frame after a caller asked to press the control with that label.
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
            return label != null && pressing.Remove(label);
        }
        internal static void Draw(List<MonoBehaviour> behaviours)
        {
            pressing = new HashSet<string>(pressed);
            pressed.Clear();
            Drawn.Clear();
            foreach (MonoBehaviour b in behaviours) if (b.isActiveAndEnabled) b.Send("OnGUI");
            foreach (string left in pressing) pressed.Add(left);
        }
    }
}
