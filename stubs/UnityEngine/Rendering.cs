// Stand-in for Unity's rendering types (textures, shaders, materials, sprites, renderers, LOD groups,
// lights): plain holders of their settings; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds texture pixels and material, sprite, renderer, LOD and light settings in memory so
    /// code that uses them runs without a GPU. LoadImage decodes PNG bytes into a Texture2D's pixel
    /// array, bottom row first. Materials look up properties they have not set in their shader's
    /// table, which all materials on that shader share.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored, and pixels are always held as Color32 whatever the format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }
        internal void Resize(int w, int h) { this.width = w; this.height = h; pixels = new Color32[Math.Max(0, w * h)]; }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must match the texture size.");
            Array.Copy(colors, pixels, colors.Length);
        }
        /// <summary>
        /// GetPixel always clamps out-of-range coordinates and still reads after the texture is
        /// made non-readable, whereas Unity wraps by wrapMode (Repeat by default) and throws on a
        /// non-readable texture.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            Color32 c = pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        internal void MarkNonReadable() => isReadable = false;
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG into the texture, resizing it; false when the bytes are no readable PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG bytes are decoded here, whereas Unity's LoadImage also reads JPG.
            if (!Png.TryDecode(data, out int w, out int h, out Color32[] pixels)) return false;
            tex.Resize(w, h);
            tex.pixels = pixels;
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    static class Png
    {
        static int Int(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];

        internal static bool TryDecode(byte[] data, out int w, out int h, out Color32[] pixels)
        {
            w = h = 0; pixels = null;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 33 || !data.Take(8).SequenceEqual(signature)) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = new byte[0], alpha = new byte[0];
            var compressed = new MemoryStream();
            for (int pos = 8; pos + 12 <= data.Length;)
            {
                int length = Int(data, pos), body = pos + 8;
                if (length < 0 || body + length > data.Length) return false;
                string id = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                if (id == "IHDR") { w = Int(data, body); h = Int(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                else if (id == "PLTE") palette = data.Skip(body).Take(length).ToArray();
                else if (id == "tRNS") alpha = data.Skip(body).Take(length).ToArray();
                else if (id == "IDAT") compressed.Write(data, body, length);
                else if (id == "IEND") break;
                pos = body + length + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0 || interlace != 0 || (depth != 8 && depth != 16) || (type == 3 && depth != 8) || compressed.Length < 2) return false;
            byte[] raw;
            try
            {
                using var inflate = new DeflateStream(new MemoryStream(compressed.ToArray(), 2, (int)compressed.Length - 2), CompressionMode.Decompress);
                var output = new MemoryStream();
                inflate.CopyTo(output);
                raw = output.ToArray();
            }
            catch (InvalidDataException) { return false; }
            int sample = depth / 8, bpp = channels * sample, stride = w * bpp;
            if (raw.Length < (stride + 1) * h) return false;
            var previous = new byte[stride];
            var line = new byte[stride];
            pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int start = y * (stride + 1), filter = raw[start];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = previous[i], c = i >= bpp ? previous[i - bpp] : 0, x = raw[start + 1 + i];
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    line[i] = (byte)x;
                }
                // PNG rows run top-down; Unity's texture rows run bottom-up.
                int row = (h - 1 - y) * w;
                for (int px = 0; px < w; px++)
                {
                    byte S(int channel) => line[px * bpp + channel * sample];
                    pixels[row + px] = type switch
                    {
                        0 => new Color32(S(0), S(0), S(0), 255),
                        2 => new Color32(S(0), S(1), S(2), 255),
                        3 => S(0) * 3 + 2 < palette.Length
                            ? new Color32(palette[S(0) * 3], palette[S(0) * 3 + 1], palette[S(0) * 3 + 2], S(0) < alpha.Length ? alpha[S(0)] : (byte)255)
                            : default,
                        4 => new Color32(S(0), S(0), S(0), S(1)),
                        _ => new Color32(S(0), S(1), S(2), S(3)),
                    };
                }
                (previous, line) = (line, previous);
            }
            return true;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        // The properties its materials carry; _Color starts white, as in most shaders.
        internal readonly Dictionary<string, object> defaults = new Dictionary<string, object> { ["_Color"] = Color.white, ["_MainTex"] = null };
        /// <summary>
        /// Find never gives null for an unknown name; it makes and caches an empty shader, whereas
        /// Unity returns null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!byName.TryGetValue(name, out Shader shader) || !shader) byName[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        Shader materialShader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            materialShader = source.materialShader;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            name = source.name;
        }

        public Shader shader { get => materialShader; set => materialShader = value ?? Shader.Find("Hidden/InternalErrorShader"); }
        public bool HasProperty(string name) => values.ContainsKey(name) || materialShader.defaults.ContainsKey(name);

        object Get(string name) => values.TryGetValue(name, out object v) ? v : materialShader.defaults.TryGetValue(name, out v) ? v : null;
        /// <summary>
        /// Setting a value also adds its name to the shader's shared table, so HasProperty then
        /// holds for every material on that shader. In Unity, setting an undeclared property does
        /// not make HasProperty true.
        /// </summary>
        void Set(string name, object value)
        {
            values[name] = value;
            if (!materialShader.defaults.ContainsKey(name)) materialShader.defaults[name] = null;
        }
        public Color GetColor(string name) => Get(name) is Color c ? c : default;
        public void SetColor(string name, Color value) => Set(name, value);
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public void SetFloat(string name, float value) => Set(name, value);
        public Texture GetTexture(string name) => Get(name) as Texture;
        public void SetTexture(string name, Texture value) => Set(name, value);
        Vector4 Transform(string name) => Get(name + "_ST") is Vector4 st ? st : new Vector4(1, 1, 0, 0);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale
        {
            get { Vector4 st = Transform("_MainTex"); return new Vector2(st.x, st.y); }
            set { Vector4 st = Transform("_MainTex"); Set("_MainTex_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        }
        public Vector2 mainTextureOffset
        {
            get { Vector4 st = Transform("_MainTex"); return new Vector2(st.z, st.w); }
            set { Vector4 st = Transform("_MainTex"); Set("_MainTex_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        Vector2 normalizedPivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, normalizedPivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
        /// <summary>The sprite's extent in local units around its pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                return new Bounds(new Vector3((0.5f - normalizedPivot.x) * size.x, (0.5f - normalizedPivot.y) * size.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool isEnabled = true;
        [SerializeField] Material[] materialArray = new Material[0];
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        /// <summary>A copy of the array; assigning replaces it.</summary>
        public Material[] sharedMaterials { get => (Material[])materialArray.Clone(); set => materialArray = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materialArray.Length > 0 ? materialArray[0] : null;
            set { if (materialArray.Length == 0) materialArray = new Material[1]; materialArray[0] = value; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { [field: SerializeField] public Mesh sharedMesh { get; set; } }
    public class SpriteRenderer : Renderer { [field: SerializeField] public Sprite sprite { get; set; } }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        [SerializeField] LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
        public void SetLODs(LOD[] levels) => lods = levels.ToArray();
        internal override void StandInCopyState(Component to, Dictionary<object, object> map) =>
            ((LODGroup)to).lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight,
                l.renderers?.Select(r => r is object && map.TryGetValue(r, out object c) ? (Renderer)c : r).ToArray())).ToArray();
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float fogDensity { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; }
    }
}
