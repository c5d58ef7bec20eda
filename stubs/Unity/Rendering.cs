// Stand-in for Unity's rendering, physics shapes and media types (Camera, Light, Renderer,
// Material, Shader, Texture, Sprite, Mesh, Collider, Graphics, GL, URP's Volume and camera data,
// Video and Audio, UnityEngine.Audio): data holders that keep what is set and give it back, and
// draw nothing (a ScreenCapture screenshot is a blank PNG). Camera point conversions use real
// projection math; Physics.Raycast meets the colliders' bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Screen picks become world rays through ScreenPointToRay, which goes through
    /// ScreenToWorldPoint and ViewportToWorldPoint, and Physics.Raycast tests such a ray against
    /// each Collider's bounds. Renderer and MeshFilter keep one shared array or mesh and swap in
    /// private copies on their first instance read.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, ARGBFloat = 11, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        public enum GateFitMode { Vertical = 1, Horizontal = 2, Fill = 3, Overscan = 4, None = 0 }

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        bool m_orthographic;
        /// <summary>Switching between perspective and orthographic drops a projection matrix set before.</summary>
        public bool orthographic { get => m_orthographic; set { m_orthographic = value; m_projection = null; } }
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool usePhysicalProperties;
        public float focalLength = 50f;
        public Vector2 sensorSize = new Vector2(36f, 24f);
        public GateFitMode gateFit = GateFitMode.Horizontal;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public RenderTexture targetTexture;
        Matrix4x4? m_projection;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelWidth / (float)pixelHeight;

        float VerticalFov => usePhysicalProperties ? 2f * Mathf.Atan(sensorSize.y * 0.5f / focalLength) * Mathf.Rad2Deg : fieldOfView;

        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(VerticalFov, aspect, nearClipPlane, farClipPlane));
            set => m_projection = value;
        }

        // The view looks down -z in camera space, as Unity's does.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(p);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            return new Vector3((clip.x / clip.w + 1f) * 0.5f, (clip.y / clip.w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var ndc = new Vector4(v.x * 2f - 1f, v.y * 2f - 1f, 0f, 1f);
            // Find the point at view depth v.z along the ray through the viewport point.
            var near = inv * new Vector4(ndc.x, ndc.y, -1f, 1f);
            var far = inv * new Vector4(ndc.x, ndc.y, 1f, 1f);
            var a = (Vector3)near / near.w; var b = (Vector3)far / far.w;
            var fwd = transform.forward;
            var da = Vector3.Dot(a - transform.position, fwd); var db = Vector3.Dot(b - transform.position, fwd);
            return Vector3.LerpUnclamped(a, b, (v.z - da) / (db - da));
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Ray ScreenPointToRay(Vector3 p)
        {
            var a = ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            var b = ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane + 1f));
            return new Ray(a, b - a);
        }

        public void CopyFrom(Camera other)
        {
            foreach (var f in typeof(Camera).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                f.SetValue(this, f.GetValue(other));
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public class Light : Behaviour { }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        /// <summary>
        /// Always returns a new Shader carrying the given name, even for a name that matches no
        /// shader; Unity returns null when no shader is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
        internal static string NameOf(int id) { lock (s_ids) return s_ids.FirstOrDefault(p => p.Value == id).Key; }
    }

    public class Material : Object
    {
        [SerializeField] Dictionary<string, object> m_values = new Dictionary<string, object>();
        public Shader shader;
        public Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; if (source != null) m_values = new Dictionary<string, object>(source.m_values); }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        object Get(string name, object fallback) => m_values.TryGetValue(name, out var v) ? v : fallback;
        public void SetColor(string name, Color c) => m_values[name] = c;
        public Color GetColor(string name) => (Color)Get(name, Color.white);
        public void SetFloat(string name, float f) => m_values[name] = f;
        public void SetVector(string name, Vector4 v) => m_values[name] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public void SetTexture(string name, Texture t) => m_values[name] = t;
        public Texture GetTexture(string name) => Get(name, null) as Texture;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; } = 2;
        public virtual int height { get; set; } = 2;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels = new Color[4];
        public TextureFormat format = TextureFormat.RGBA32;
        public Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width; this.height = height; this.format = format;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// Does nothing here, whereas Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Leaves the pixels unchanged; Unity copies them from the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int dest_x, int dest_y) { }
        /// <summary>
        /// Gives zero bytes, four per pixel, whatever the format or set pixels; Unity returns the
        /// texture's actual data.
        /// </summary>
        public byte[] GetRawTextureData() => new byte[width * height * 4];

        /// <summary>Reads the size of a PNG or JPEG; the pixels stay blank (nothing is drawn here).</summary>
        public bool LoadImage(byte[] data, bool mark_non_readable = false)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == (byte)'P')
            {
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    var marker = data[i + 1];
                    var len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                    i += 2 + len;
                }
            }
            else return false;
            m_pixels = new Color[width * height];
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool mark_non_readable) => tex.LoadImage(data, mark_non_readable);
    }

    /// <summary>A screenshot is a blank (black) PNG of the screen's size: nothing is drawn here.</summary>
    public static class ScreenCapture
    {
        /// <summary>
        /// Writes the file before returning, while Unity captures at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = 0; y < Screen.height; y++)
                raw.Write(new byte[1 + Screen.width * 3]);
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true))
                raw.WriteTo(zs);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, Screen.width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), Screen.height);
            ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            System.IO.File.WriteAllBytes(filename, png.ToArray());
        }

        static void Chunk(System.IO.Stream png, string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var len = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
            png.Write(len);
            png.Write(body);
            uint crc = 0xffffffff;
            foreach (var b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xedb88320 & (uint)-(int)(crc & 1));
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, ~crc);
            png.Write(len);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;
        public bool enableRandomWrite;
        public RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// Reports success without allocating anything, unlike Unity, which creates the GPU
        /// resource.
        /// </summary>
        public bool Create() => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Centred on the origin whatever the pivot, while Unity offsets a sprite's bounds by its
        /// pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixels_per_unit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixels_per_unit };
        /// <summary>
        /// The extrude and mesh type arguments are ignored in this stub.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixels_per_unit, uint extrude, SpriteMeshType mesh_type) =>
            Create(texture, rect, pivot, pixels_per_unit);
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        /// <summary>
        /// Leaves tangents and bounds as they were; Unity's Clear drops all vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; normals = new Vector3[0]; colors = new Color[0]; }
        public Vector4[] tangents = new Vector4[0];
        /// <summary>
        /// Fills zero vectors, unlike Unity, which computes normals from the triangles;
        /// RecalculateTangents below does the same.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void RecalculateTangents() { tangents = new Vector4[vertices.Length]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_shared_mesh;
        bool m_own;
        public Mesh sharedMesh { get => m_shared_mesh; set { m_shared_mesh = value; m_own = false; } }
        /// <summary>As in Unity: the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_own)
                {
                    var src = m_shared_mesh ?? new Mesh();
                    m_shared_mesh = new Mesh { name = src.name + " Instance", vertices = (Vector3[])src.vertices.Clone(), normals = (Vector3[])src.normals.Clone(), uv = (Vector2[])src.uv.Clone(), colors = (Color[])src.colors.Clone(), triangles = (int[])src.triangles.Clone(), bounds = src.bounds };
                    m_own = true;
                }
                return m_shared_mesh;
            }
            set { m_shared_mesh = value; m_own = true; }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] m_materials = new Material[] { new Material() };
        bool m_own;
        public bool enabled = true;
        /// <summary>
        /// True whenever enabled and active, while Unity means seen by some camera.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int sortingOrder;
        /// <summary>
        /// A box of the transform's position and scale, not the world bounds of the drawn mesh as
        /// in Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { m_materials = new[] { value }; m_own = false; } }
        public Material[] sharedMaterials { get => m_materials; set { m_materials = value; m_own = false; } }
        /// <summary>As in Unity: the first read gives this renderer its own copies of its materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_own) { m_materials = m_materials.Select(m => new Material(m) { name = (m?.name ?? "") + " (Instance)" }).ToArray(); m_own = true; }
                return m_materials;
            }
            set { m_materials = value; m_own = true; }
        }
        public Material material { get => materials.Length > 0 ? materials[0] : null; set { materials = new[] { value }; } }
    }
    public class MeshRenderer : Renderer { }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public class SpriteRenderer : Renderer { public Sprite sprite; public Color color = Color.white; public SpriteDrawMode drawMode; public Vector2 size = Vector2.one; }
    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public float startWidth, endWidth;
        public int numCapVertices, numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int i, Vector3 p) => m_positions[i] = p;
        public void SetPositions(Vector3[] p) { m_positions = (Vector3[])p.Clone(); }
        public Gradient colorGradient = new Gradient();
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] color_keys, GradientAlphaKey[] alpha_keys) { colorKeys = color_keys; alphaKeys = alpha_keys; }
    }

    public class Collider : Component
    {
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// Rotation is ignored, so a rotated box keeps axis-aligned bounds, unlike Unity's
        /// enclosing box of the rotated collider.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class SphereCollider : Collider { }
    public class BoxCollider2D : Collider { public Vector2 size = Vector2.one; }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType;
        public Vector2 linearVelocity;
        public float angularVelocity, gravityScale = 1f;
        /// <summary>
        /// Adds the torque straight to angular velocity, whereas Unity applies it through the
        /// physics step using the body's inertia.
        /// </summary>
        public void AddTorque(float torque) => angularVelocity += torque;
    }
    public static class Physics2D { public static float defaultContactOffset = 0.01f; }
    public class CapsuleCollider : Collider { }

    public struct RaycastHit { public Collider collider; public Vector3 point; public float distance; }
    public static class Physics
    {
        /// <summary>The active collider whose (axis-aligned) bounds the ray meets first.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit { distance = float.PositiveInfinity };
            // BoxCollider2D derives from Collider here, so 2D colliders are hit too, unlike
            // Unity's 3D raycast. A ray starting inside a box hits it at distance zero.
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                Bounds b = collider.bounds;
                float near = 0f, far = float.PositiveInfinity;
                var axes = new[] { (ray.origin.x, ray.direction.x, b.min.x, b.max.x), (ray.origin.y, ray.direction.y, b.min.y, b.max.y), (ray.origin.z, ray.direction.z, b.min.z, b.max.z) };
                foreach (var (o, d, lo, hi) in axes)
                {
                    if (Mathf.Abs(d) < 1e-9f) { if (o < lo || o > hi) far = -1f; continue; }
                    float t0 = (lo - o) / d, t1 = (hi - o) / d;
                    near = Mathf.Max(near, Mathf.Min(t0, t1));
                    far = Mathf.Min(far, Mathf.Max(t0, t1));
                }
                if (near <= far && near < hit.distance)
                    hit = new RaycastHit { collider = collider, distance = near, point = ray.origin + ray.direction * near };
            }
            return hit.collider != null;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit, SetRenderTarget's drawing, GL.Clear and RenderSingleCamera below render nothing in
        /// this stub.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
    }

    public static class GL
    {
        public static void Clear(bool clear_depth, bool clear_color, Color background_color) { }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub raises this event, while Unity's pipeline raises it before each
        /// camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public class VolumeProfile : ScriptableObject { }

    public class Volume : Behaviour
    {
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public static class UniversalRenderPipeline
    {
        public static void RenderSingleCamera(ScriptableRenderContext context, Camera camera) { }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object { }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }
}
