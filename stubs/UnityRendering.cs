// Stand-in for the Unity engine's rendering data (Shader, Material, Mesh, renderers, textures,
// Sprite, ParticleSystem, Camera) and UnityEngine.Rendering's CommandBuffer. Textures hold their
// pixels in memory; a command buffer records its commands, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpritePackingMode { Tight, Rectangle }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> globals = new Dictionary<int, float>();
        internal readonly HashSet<int> properties;
        internal readonly int queue;
        static readonly Dictionary<string, Shader> BuiltIn = new[]
        {
            new Shader("UI/Default", 3000, "_MainTex", "_Color", "_Stencil", "_StencilOp", "_StencilComp",
                "_StencilReadMask", "_StencilWriteMask", "_ColorMask", "_UseUIAlphaClip"),
            new Shader("Standard", 2000, "_MainTex", "_Color"),
            new Shader("Legacy Shaders/Transparent/Cutout/Diffuse", 2450, "_MainTex", "_Color", "_Cutoff"),
            new Shader("Legacy Shaders/Particles/Alpha Blended", 3000, "_MainTex", "_TintColor")
        }.ToDictionary(s => s.name);
        Shader(string name, int queue, params string[] names) { this.name = name; this.queue = queue; properties = names.Select(PropertyToID).ToHashSet(); }
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out Shader s) ? s : null;
        /// <summary>
        /// Always true here; in Unity it depends on whether the graphics device can run the shader.
        /// </summary>
        public bool isSupported => true;
        public static int PropertyToID(string name) { if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1; return id; }
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out float v) ? v : 0f;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; }
        public int renderQueue { get; set; }
        public Material(Shader shader) { this.shader = shader; renderQueue = shader.queue; }
        static int Id(string n) => Shader.PropertyToID(n);
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        public bool HasProperty(string n) => HasProperty(Id(n));
        public bool HasProperty(int id) => shader.properties.Contains(id);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetFloat(string n, float v) => values[Id(n)] = v;
        public float GetFloat(string n) => Get(Id(n), 0f);
        public void SetColor(string n, Color c) => values[Id(n)] = c;
        public Color GetColor(int id) => Get(id, Color.white);
        public void SetTexture(string n, Texture t) => values[Id(n)] = t;
        public Texture GetTexture(string n) => Get<Texture>(Id(n), null);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // Scale and offset are kept as the shader's _ST vector.
        Vector4 ST(string n) => Get(Id(n + "_ST"), new Vector4(1, 1, 0, 0));
        public Vector2 GetTextureScale(string n) => new Vector2(ST(n).x, ST(n).y);
        public Vector2 GetTextureOffset(string n) => new Vector2(ST(n).z, ST(n).w);
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        /// <summary>
        /// searchFallbacks is ignored and only tags set by SetOverrideTag are seen; Unity also
        /// reads the tags the shader itself declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out string v) ? v : defaultValue;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void Clear() => values.Clear();
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetTexture(int id, Texture t) => values[id] = t;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public bool HasColor(int id) => values.TryGetValue(id, out object v) && v is Color;
        public Color GetColor(int id) => HasColor(id) ? (Color)values[id] : Color.clear;
        public Texture GetTexture(int id) => values.TryGetValue(id, out object v) ? v as Texture : null;
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0];
        /// <summary>
        /// The getter hands out the stored array itself, so writes into it change the mesh but
        /// leave bounds stale; Unity's getter returns a copy.
        /// </summary>
        public Vector3[] vertices { get => points; set { points = value; RecalculateBounds(); } }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            Vector3 min = points[0], max = points[0];
            foreach (Vector3 p in points)
            {
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }
            bounds = Bounds.Of(min, max);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // Nothing here sets a renderer's block, so it reads empty.
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Clear();
        // The mesh's box carried through the transform; a renderer without a mesh is a point.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
                var corners = Enumerable.Range(0, 8).Select(i => m.MultiplyPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z))).ToList();
                return Bounds.Of(new Vector3(corners.Min(c => c.x), corners.Min(c => c.y), corners.Min(c => c.z)),
                    new Vector3(corners.Max(c => c.x), corners.Max(c => c.y), corners.Max(c => c.z)));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        internal Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        /// <summary>
        /// format, mipChain and linear are ignored; every texture holds a single level of Color
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) : base(width, height) { }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.pixels, Color.white); }
                return white;
            }
        }
        /// <summary>
        /// There is no wrap or clamp here, though Unity clamps or repeats out-of-range coordinates
        /// by wrapMode: on a 4-wide texture x = 4 writes the first pixel of the next row, and
        /// indices past the end throw.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// Both Apply overloads do nothing, since SetPixel and SetPixels already write the stored
        /// pixels; makeNoLongerReadable does not block later GetPixels32 calls as it does in Unity.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Copies from the active render texture.
        public void ReadPixels(Rect source, int x, int y, bool recalculateMipMaps)
        {
            // Unity reads from the screen when no render texture is active; here that case throws.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("No active render texture");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    pixels[(y + j) * width + x + i] = from.pixels[((int)source.y + j) * from.width + (int)source.x + i];
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and ignores depth, format and readWrite; Unity hands back
        /// released textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        // Nearest-pixel copy, scaled to the target's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, this neither filters by filterMode nor leaves dest as
            // RenderTexture.active afterwards.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
        public Rect textureRect { get; set; }
        public bool packed { get; set; }
        public SpritePackingMode packingMode { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public sealed class MainModule { public MinMaxGradient startColor { get; set; } = Color.white; }
        public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = Color.white; }

        /// <summary>One colour, or two picked between by the lerp argument.</summary>
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            readonly bool two;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; two = false; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; two = true; }
            public Color Evaluate(float time, float lerpFactor) => two ? Color.Lerp(colorMin, colorMax, lerpFactor) : colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public sealed class Camera : Behaviour
    {
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = orthographic ? orthographicSize : v.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * .5f);
            return transform.position + transform.rotation * new Vector3((v.x * 2 - 1) * h * aspect, (v.y * 2 - 1) * h, v.z);
        }
        public void AddCommandBuffer(CameraEvent e, CommandBuffer b) { if (!buffers.ContainsKey(e)) buffers[e] = new List<CommandBuffer>(); buffers[e].Add(b); }
        public void RemoveCommandBuffer(CameraEvent e, CommandBuffer b) { if (buffers.ContainsKey(e)) buffers[e].Remove(b); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent e) => buffers.TryGetValue(e, out var list) ? list.ToArray() : new CommandBuffer[0];
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffectsOpaque }
    public enum StencilOp { Keep, Zero, Replace }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public sealed class CommandBuffer
    {
        /// <summary>One recorded command: a draw with the colour and texture its block held, or a global float.</summary>
        public sealed class Command
        {
            public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submesh;
            public Color color; public Texture texture; public int property; public float value;
        }
        public readonly List<Command> commands = new List<Command>();
        public string name { get; set; }
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void SetGlobalFloat(int id, float value) => commands.Add(new Command { property = id, value = value });
        /// <summary>
        /// shaderPass is ignored, and a null block throws here where Unity accepts null.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) =>
            commands.Add(new Command
            {
                mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex,
                color = properties.GetColor(Shader.PropertyToID("_Color")), texture = properties.GetTexture(Shader.PropertyToID("_MainTex"))
            });
    }
}
