// Stand-in for the engine's rendering objects (UnityEngine, UnityEngine.Rendering): renderers,
// meshes, shaders, materials, textures and cameras, kept as plain managed data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => materials.ToArray();
            set => materials = ((Material[])value ?? Array.Empty<Material>()).ToArray();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0) materials = new Material[1];
                materials[0] = value;
            }
        }

        /// <summary>Index -1 holds the whole renderer's block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out var kept)) properties.CopyFrom(kept);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var kept = new MaterialPropertyBlock();
            kept.CopyFrom(properties);
            blocks[materialIndex] = kept;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component { }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new();
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : new Color(0, 0, 0, 0);
        internal void Clear() => colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>();
        private Vector3[] normalArray = Array.Empty<Vector3>();
        private Vector2[] uvArray = Array.Empty<Vector2>();
        private List<int[]> subMeshes = new() { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        /// <summary>
        /// Always true here; Unity gives false for a mesh whose data is not kept readable on the
        /// CPU, such as one imported without Read/Write enabled.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertexArray.Length;
        public int subMeshCount => subMeshes.Count;
        public Vector3[] vertices { get => vertexArray.ToArray(); set => vertexArray = value.ToArray(); }
        public Vector3[] normals { get => normalArray.ToArray(); set => normalArray = value.ToArray(); }
        public Vector2[] uv { get => uvArray.ToArray(); set => uvArray = value.ToArray(); }

        /// <summary>Reads every submesh in turn; setting makes one submesh and refits the bounds.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set
            {
                if (value.Any(i => i < 0 || i >= vertexArray.Length))
                    throw new ArgumentException("Mesh.triangles: index out of bounds");
                if (indexFormat == IndexFormat.UInt16 && vertexArray.Length > 65535)
                    throw new ArgumentException("Mesh.triangles: 16-bit indices cannot reach the vertices");
                subMeshes = new() { value.ToArray() };
                RecalculateBounds();
            }
        }

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each instance's submesh becomes a submesh of its own (or one, merged), moved by its matrix.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector2>(); var s = new List<int[]>();
            foreach (var part in combine)
            {
                var m = useMatrices ? part.transform : Matrix4x4.identity;
                int offset = v.Count;
                v.AddRange(part.mesh.vertexArray.Select(m.MultiplyPoint3x4));
                n.AddRange(part.mesh.normalArray.Select(x => m.MultiplyVector(x).normalized));
                t.AddRange(part.mesh.uvArray);
                s.Add(part.mesh.subMeshes[part.subMeshIndex].Select(i => i + offset).ToArray());
            }
            if (indexFormat == IndexFormat.UInt16 && v.Count > 65535)
                throw new ArgumentException("CombineMeshes: too many vertices for 16-bit indices");
            vertexArray = v.ToArray(); normalArray = n.ToArray(); uvArray = t.ToArray();
            subMeshes = mergeSubMeshes ? new() { s.SelectMany(x => x).ToArray() } : s;
            RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        internal readonly HashSet<string> properties;

        static Shader()
        {
            // Only the Standard shader exists in this stub, so Find gives null for any other name
            // unless a Shader is built here first; Unity knows every shader included in the build.
            _ = new Shader("Standard", "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap",
                "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite");
        }

        /// <summary>Stand-in only: a shader that the game ships, known to Find from then on.</summary>
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
            Known[name] = this;
        }

        /// <summary>
        /// Fixed at true here; Unity reports false when the shader cannot run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name) => Known.TryGetValue(name, out var shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> floats = new();
        private readonly Dictionary<string, Color> colors = new();
        private readonly Dictionary<string, Texture> textures = new();
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, string> tags = new();

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            floats = new(source.floats); colors = new(source.colors); textures = new(source.textures);
            keywords = new(source.keywords); tags = new(source.tags);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The format, mip chain and linear flags are ignored here: pixels are always kept as
        /// Color32, where Unity stores the texture in the format asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            return pixels.ToArray();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32: wrong pixel count");
            pixels = colors.ToArray();
        }

        /// <summary>
        /// Apply only checks and drops readability here; Unity uploads the pixels to the GPU and
        /// rebuilds mipmaps when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            if (makeNoLongerReadable) readable = false;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPEG into the texture, rows bottom up as the engine keeps them.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var colors = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    colors[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            tex.Resize(image.Width, image.Height);
            tex.SetPixels32(colors);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera current { get; private set; }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        /// <summary>
        /// Fixed to deferred shading here; Unity reports the path the camera actually renders with.
        /// </summary>
        public RenderingPath actualRenderingPath => RenderingPath.DeferredShading;

        /// <summary>World to view, with the view looking down −z as the engine's cameras do.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var flip = Matrix4x4.identity;
                flip.m22 = -1;
                return flip * transform.localToWorldMatrix.inverse;
            }
        }

        /// <summary>
        /// Near and far are fixed at 0.3 and 1000, Unity's defaults, where Unity's camera builds
        /// this matrix from its own clip planes.
        /// </summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, 0.3f, 1000f);

        /// <summary>Draws nothing: the pre-cull that the game hooks runs, and what it throws goes to the log.</summary>
        internal void Render()
        {
            current = this;
            try { RenderPipe.OnCameraPreCull(this); }
            catch (Exception thrown) { Application.Report(thrown); }
            finally { current = null; }
        }
    }
}
