// Stand-in for Unity's rendering types (renderers, meshes, materials, textures, lights); plain data holders, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of every renderer: keeps its materials, property block and switches.</summary>
    public class Renderer : Component
    {
        [SerializeField] private Material[] m_materials = new Material[0];
        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        private Material m_instance;
        private MaterialPropertyBlock m_block;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        /// <summary>Copies of the material array, as in Unity.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>This renderer's own copy of its first material, made when first asked for as in Unity.</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared != null && !ReferenceEquals(shared, m_instance))
                {
                    m_instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_instance;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_instance = value;
            }
        }

        /// <summary>World-space box of the drawn mesh (an empty box at the position when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) != 0 ? local.max.x : local.min.x,
                        (i & 2) != 0 ? local.max.y : local.min.y,
                        (i & 4) != 0 ? local.max.z : local.min.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        protected virtual Mesh BoundsMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>Replaces this renderer's overrides with a copy of the block; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? null : new MaterialPropertyBlock(properties);
        }

        /// <summary>Fills the block with this renderer's overrides (empty when none).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(m_block);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];

        protected override Mesh BoundsMesh() => sharedMesh;

        /// <summary>Writes the current pose into the mesh: the stand-in has no skinning, so that is the rest pose.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh.vertices;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class LineRenderer : Renderer
    {
        public bool loop;
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        [SerializeField] private Vector3[] m_positions = new Vector3[0];

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>Vertex data only; setting the vertices recalculates the bounds as in Unity.</summary>
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here; Unity reports false for a mesh whose data was not kept readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_uv.Clone();
            // No length check here; Unity reports an error when the array size differs from the
            // vertex count.
            set => m_uv = (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            // No index check and no bounds update here; Unity rejects indices beyond the vertex
            // count and recalculates the bounds on assignment.
            set => m_triangles = (int[])value.Clone();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Nothing is lit in the stand-in, so there are no normals to compute.</summary>
        public void RecalculateNormals()
        {
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        /// <summary>Every name is found: one shared Shader object per name.</summary>
        public static Shader Find(string name)
        {
            // Unity gives null for a name that no loaded shader has; here every name, even a
            // misspelt one, yields a Shader.
            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_shaders[name] = shader;
            }
            return shader;
        }
    }

    /// <summary>
    /// Keeps its properties by name. A property exists once it has been set (the stand-in content
    /// sets the properties its shader has), which is what <see cref="HasProperty"/> reports.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            globalIlluminationFlags = source.globalIlluminationFlags;
            m_properties = new Dictionary<string, object>(source.m_properties);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => m_properties.ContainsKey(name);

        public Color GetColor(string name) => Get<Color>(name);
        public float GetFloat(string name) => Get<float>(name);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public void SetFloat(string name, float value) => m_properties[name] = value;
        public void SetTexture(string name, Texture value) => m_properties[name] = value;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        private T Get<T>(string name) => m_properties.TryGetValue(name, out object v) && v is T t ? t : default;
    }

    /// <summary>Per-renderer property overrides by name.</summary>
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public MaterialPropertyBlock()
        {
        }

        internal MaterialPropertyBlock(MaterialPropertyBlock source)
        {
            CopyFrom(source);
        }

        public void SetColor(string name, Color value) => m_properties[name] = value;
        public void SetFloat(string name, float value) => m_properties[name] = value;
        public Color GetColor(string name) => m_properties.TryGetValue(name, out object v) && v is Color c ? c : default;

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            m_properties.Clear();
            if (source == null) return;
            foreach (var pair in source.m_properties) m_properties[pair.Key] = pair.Value;
        }
    }

    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1,
        EmissiveIsBlack = 4
    }

    /// <summary>Base of textures: keeps its pixels row by row from the bottom-left corner.</summary>
    public class Texture : Object
    {
        internal Color[] m_pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip-chain arguments are ignored; every texture keeps one full-resolution
        /// Color per pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public Color GetPixel(int x, int y) => m_pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => m_pixels[Index(x, y)] = color;
        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be width * height.");
            for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i];
        }

        /// <summary>Nothing to upload: the pixels set are the pixels kept.</summary>
        public void Apply()
        {
        }

        /// <summary>Copies a block of <see cref="RenderTexture.active"/> into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // Unity reads from the screen when no RenderTexture is active; this stub throws
            // instead. Pixels that fall outside either texture are skipped without any error.
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    if (sx + x >= from.width || sy + y >= from.height || destX + x >= width || destY + y >= height) continue;
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[(sy + y) * from.width + sx + x];
                }
            }
        }

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, while Unity clamps or
        /// repeats them according to the wrap mode, which is repeat by default.
        /// </summary>
        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        /// <summary>The target that <see cref="Texture2D.ReadPixels"/> reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // The depth and format arguments are ignored and a new texture is made on each call,
            // with no pooling.
            return new RenderTexture(width, height);
        }

        /// <summary>
        /// Empty here, whereas Unity returns the texture to its pool of temporaries.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels into the target, scaled by nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[sy * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <param name="pivot">0..1 within the rect.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                texture = texture,
                textureRect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }

    public enum LightType
    {
        Point
    }

    public enum LightShadows
    {
        None
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows = LightShadows.None;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public class TextMesh : Component
    {
        public string text = "";
        public float characterSize = 1f;
        public int fontSize;
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public Color color = Color.white;
    }

    public class Camera : Behaviour
    {
        /// <summary>The game's one camera (on GameCamera's object), or null outside a world.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
