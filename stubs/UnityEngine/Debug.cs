// Stand-in for Unity's Debug, Random, Screen, SystemInfo, Cursor and Application.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Where Unity's log lines go; the host prints them.</summary>
        public static Action<string> Sink = System.Console.WriteLine;
        public static void Log(object message) => Sink("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Sink("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Sink("[Error  : Unity Log] " + message);
        public static void LogException(Exception e) => Sink("[Error  : Unity Log] " + e);
        /// <summary>
        /// Draws nothing, unlike Unity, which shows the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0) { }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so every run gives the same numbers until InitState is called; Unity
        /// seeds its generator differently on each run.
        /// </summary>
        static System.Random rng = new System.Random(1);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// Max is never returned here because NextDouble is below 1, unlike Unity's float Range,
        /// which includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
        public static Vector3 insideUnitSphere => Vector3.Scale(onUnitSphere, Vector3.one * Mathf.Pow(value, 1f / 3f));
        public static Vector3 onUnitSphere => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Null as in batch mode; a caller may report a device, as a game client with a screen has.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public static class Application
    {
        public static bool isBatchMode => true;
        public static bool isPlaying => true;
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static string version => "0.220.5";
        /// <summary>
        /// Does nothing, unlike Unity's Quit, which shuts the running player down.
        /// </summary>
        public static void Quit() { }
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox",
            "character_noenv", "vehicle", "", "", "", "", "viewblock", "WaterVolume", "smoke", "Hidden", "", "" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layers)
        {
            int mask = 0;
            foreach (string n in layers) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}
