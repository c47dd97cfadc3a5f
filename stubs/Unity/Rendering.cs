// Stand-in for the engine's drawing data: shaders, materials, textures with pixels, meshes, renderers, cameras, particle systems; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf }
    public enum RenderTextureReadWrite { Default }

    // Shaders are names: every name asked for exists, once.
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        private static readonly List<string> PropertyNames = new();
        private Shader() { }
        /// <summary>
        /// Any non-null name gives a shader here, made on first request and reused afterwards,
        /// whereas Unity's Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int i = PropertyNames.IndexOf(name);
            if (i < 0) { PropertyNames.Add(name); i = PropertyNames.Count - 1; }
            return i;
        }
        internal static string NameOf(int id) => id >= 0 && id < PropertyNames.Count ? PropertyNames[id] : "#" + id;
    }

    // Named values (float, Color/Vector4, Texture); every write replaces the dictionary, so copies never share one.
    internal sealed class PropertyStore
    {
        internal Dictionary<string, object> values = new();
        internal void Set(string key, object v) => values = new Dictionary<string, object>(values) { [key] = v };
        internal T Get<T>(string key, T fallback = default) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    }

    public class MaterialPropertyBlock
    {
        internal readonly PropertyStore store = new();
        public void Clear() => store.values = new();
        public void SetFloat(string name, float value) => store.Set(name, value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public void SetColor(string name, Color value) => store.Set(name, value);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => store.Set(name, value);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => store.Get<float>(name);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public Texture GetTexture(string name) => store.Get<Texture>(name);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
    }

    public class Material : Object
    {
        private PropertyStore store = new();
        private string[] keywords = Array.Empty<string>();
        internal Renderer owner;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        /// <summary>
        /// One pass for any shader here; Unity reports the shader's actual pass count.
        /// </summary>
        public int passCount => shader != null ? 1 : 0;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            store.values = source.store.values;
            keywords = source.keywords;
        }
        protected internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.store = new PropertyStore { values = store.values };
            copy.owner = null;
            return copy;
        }

        /// <summary>
        /// True only for names set on this material or copied from its source; Unity answers from
        /// the shader's declared properties, whether or not a value was ever set.
        /// </summary>
        public bool HasProperty(string name) => store.values.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => store.Set(name, value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => store.Get<float>(name);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => store.Set(name, value);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => store.values.TryGetValue(name, out object v) ? v is Color c ? c : v is Vector4 w ? w : default : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetVector(string name, Vector4 value) => store.Set(name, value);
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public void SetTexture(string name, Texture value) => store.Set(name, value);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => store.Get<Texture>(name);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public string[] GetTexturePropertyNames() => store.values.Where(p => p.Value is Texture || p.Value == null).Select(p => p.Key).ToArray();
        public void SetTextureOffset(string name, Vector2 value) => store.Set(name + "@offset", value);
        public Vector2 GetTextureOffset(string name) => store.Get(name + "@offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => store.Set(name + "@scale", value);
        public Vector2 GetTextureScale(string name) => store.Get(name + "@scale", Vector2.one);
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords = keywords.Append(keyword).ToArray(); }
    }

    // Pixels live on the CPU side of every texture, so copies between textures are real.
    public class Texture : Object
    {
        internal int w, h;
        internal Color[] px;
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal Color[] Pixels => px ??= new Color[w * h];
        internal void Resize(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); px = null; }
        // Nearest-pixel copy of the whole image at another size.
        internal Color[] Sampled(int tw, int th)
        {
            var result = new Color[tw * th];
            if (w == 0 || h == 0) return result;
            Color[] src = Pixels;
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                    result[y * tw + x] = src[Math.Min(h - 1, y * h / th) * w + Math.Min(w - 1, x * w / tw)];
            return result;
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public bool isReadable { get; internal set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
        protected internal override Object CloneObject() { var t = (Texture2D)base.CloneObject(); t.px = (Color[])px?.Clone(); return t; }

        private void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }
        public Color[] GetPixels() { Readable(); return (Color[])Pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != w * h) throw new ArgumentException("SetPixels needs width * height colors.");
            px = (Color[])colors.Clone();
        }
        public Color GetPixel(int x, int y)
        {
            Readable();
            return w == 0 || h == 0 ? default : Pixels[Wrap(y, h) * w + Wrap(x, w)];
        }
        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        // Copies from RenderTexture.active; pixels outside either image are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            // With no active RenderTexture this stub throws, unlike Unity, which then reads from
            // the screen.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            Color[] dst = (Color[])Pixels.Clone(), src = from.Pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < from.w && sy < from.h && dx >= 0 && dy >= 0 && dx < w && dy < h)
                        dst[dy * w + dx] = src[sy * from.w + sx];
                }
            px = dst;
        }
        /// <summary>
        /// Only makeNoLongerReadable has any effect here: pixels already sit in px, so nothing is
        /// uploaded and no mipmaps are built, unlike Unity, which sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public bool useMipMap, autoGenerateMips;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; useMipMap = false; autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor desc;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTextureDescriptor descriptor) { desc = descriptor; Resize(descriptor.width, descriptor.height); }
        public RenderTextureDescriptor descriptor => desc;
        public bool Create() => true;
        public void Release() => px = null;
        /// <summary>
        /// Each call builds a new texture here; Unity hands back a pooled one when a released
        /// temporary with matching settings is available.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); Destroy(temp); } }
    }

    public static class Graphics
    {
        // The material's shader is not run: the pixels are copied as they are.
        public static void Blit(Texture source, RenderTexture dest) { if (source != null && dest != null) dest.px = source.Sampled(dest.w, dest.h); }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public static class ImageConversion
    {
        // Only the size is read, from the PNG header; the pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG is accepted here, so JPG data returns false, unlike Unity, which decodes
            // both.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) ||
                System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException($"Sprite rect {rect.x},{rect.y},{rect.width},{rect.height} lies outside the texture.");
            return new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Mesh : Object
    {
        private int[][] triangles = { Array.Empty<int>() };
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => triangles.Length;
            set
            {
                var t = new int[Math.Max(0, value)][];
                for (int i = 0; i < t.Length; i++) t[i] = i < triangles.Length ? triangles[i] : Array.Empty<int>();
                triangles = t;
            }
        }
        public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();
        public void SetTriangles(int[] tris, int submesh)
        {
            var t = (int[][])triangles.Clone();
            t[submesh] = (int[])tris.Clone();
            triangles = t;
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        internal void CopyFrom(Mesh source) { bounds = source.bounds; triangles = source.triangles; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materialSlots = Array.Empty<Material>();
        private Bounds? local;
        private PropertyStore block = new();
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get => (Material[])materialSlots.Clone();
            set => materialSlots = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
        public Material sharedMaterial
        {
            get => materialSlots.Length > 0 ? materialSlots[0] : null;
            set { Material[] m = materialSlots.Length > 0 ? (Material[])materialSlots.Clone() : new Material[1]; m[0] = value; materialSlots = m; }
        }
        // The renderer's own copies: each shared material is copied once, on first access.
        public Material[] materials
        {
            get
            {
                Material[] m = (Material[])materialSlots.Clone();
                for (int i = 0; i < m.Length; i++)
                    if (m[i] != null && m[i].owner != this) m[i] = new Material(m[i]) { name = m[i].name + " (Instance)", owner = this };
                materialSlots = m;
                return (Material[])m.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }

        internal virtual Bounds MeshBounds => default;
        public Bounds localBounds { get => local ?? MeshBounds; set => local = value; }
        // The local bounds' corners in world space, boxed along the world axes.
        public Bounds bounds
        {
            get
            {
                Bounds l = localBounds;
                Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(l.center + Vector3.Scale(l.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);
                }
                var b = new Bounds(); b.SetMinMax(min, max);
                return b;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.store.values = block.values;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new PropertyStore { values = properties?.store.values ?? new() };
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : default;
        // There is no skinning: the baked mesh is the shared mesh as it is.
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        // Draws nothing: the target keeps the pixels it has.
        public void Render() { }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }
        // A view onto its system, as the engine's module is: setting through a copy sets the system.
        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxGradient startColor { get => system.color; set => system.color = value; }
        }
        private MinMaxGradient color = new(Color.white);
        public MainModule main => new() { system = this };
        // Emits nothing; only that it was played is kept.
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
    }
}
