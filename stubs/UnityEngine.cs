// Stand-in for the Unity engine as the mod meets it: a scene of game objects with transforms,
// colliders that answer ray casts, meshes, materials and textures that keep their data, audio
// sources that keep their state, and an immediate-mode GUI that records what it draws. Nothing is
// rendered; the host drives frames through Time, Input and Event.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every live object, in creation order; the scene printout reads it.</summary>
        public static readonly List<Object> Live = [];

        private bool destroyed;

        public Object() => Live.Add(this);

        public string name { get; set; } = "";

        public int GetInstanceID() => (int)Pointer;

        /// <summary>
        /// Destruction happens at once here: the object leaves Live and OnDestroy runs inside this
        /// call, while Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            target.destroyed = true;
            Live.Remove(target);
            target.OnDestroy();
        }

        protected virtual void OnDestroy() { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a is null || a.destroyed ? null : a, b is null || b.destroyed ? null : b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = [];
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform(this));
        }

        public int layer { get; set; }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)System.Activator.CreateInstance(typeof(T), true);
            component.Attach(this);
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => components.Where(c => c != null).OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : class => components.Where(c => c != null).OfType<T>().ToArray();

        /// <summary>A name, or a path of names; a leading '/' starts the path at the scene root.</summary>
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith('/');
            string[] path = name.TrimStart('/').Split('/');
            GameObject start = Live.OfType<GameObject>().FirstOrDefault(o => o.name == path[0] && o.activeInHierarchy &&
                (!rooted && path.Length == 1 || o.transform.parent == null));
            Transform found = path.Length == 1 ? start?.transform : start?.transform.Find(string.Join('/', path.Skip(1)));
            return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
        }

        protected override void OnDestroy()
        {
            foreach (Component component in components.ToArray()) Destroy(component);
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            // The name is copied once on attach, so renaming the GameObject later leaves the
            // component's name as it was; in Unity a component's name is always its GameObject's
            // name.
            name = owner.name;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = [];
        private Transform parentTransform;

        internal Transform(GameObject owner) => Attach(owner);

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Every root transform reports 0 here, while Unity gives a root its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.Children.IndexOf(this) ?? 0;

        public Transform Find(string path) => path.Split('/').Aggregate(this,
            (node, part) => node?.Children.FirstOrDefault(c => c.gameObject.name == part));

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            // Only world position and rotation are kept here; Unity also adjusts the local scale
            // so that the world scale stays the same.
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix =>
            (parentTransform?.localToWorldMatrix ?? Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public Vector3 InverseTransformPoint(Vector3 point) => localToWorldMatrix.inverse.MultiplyPoint3x4(point);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public float aspect => (float)Screen.width / Screen.height;

        public int pixelHeight => Screen.height;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>Casts in the collider's local space and reports the nearest hit in world space.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Matrix4x4 world = transform.localToWorldMatrix, local = world.inverse;
            Vector3 origin = local.MultiplyPoint3x4(ray.origin), direction = local.MultiplyVector(ray.direction);
            if (!enabled || !LocalCast(origin, direction, out float t, out Vector3 normal)) return false;
            Vector3 point = world.MultiplyPoint3x4(origin + direction * t);
            float distance = Vector3.Distance(ray.origin, point);
            if (distance > maxDistance) return false;
            hit = new RaycastHit
            {
                point = point, distance = distance, collider = this,
                normal = WorldNormal(local, normal),
            };
            return true;
        }

        /// <summary>The point on or in the collider's local box that is nearest to position.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            // Every collider answers with its local box, so a MeshCollider uses its mesh's bounds,
            // a zero-sized box at the origin when it has no mesh, rather than the mesh surface
            // that Unity uses for convex meshes.
            Matrix4x4 world = transform.localToWorldMatrix;
            return world.MultiplyPoint3x4(LocalBox.ClosestPoint(world.inverse.MultiplyPoint3x4(position)));
        }

        internal abstract Bounds LocalBox { get; }

        // Normals go through the inverse transpose of the world matrix.
        private static Vector3 WorldNormal(Matrix4x4 local, Vector3 normal) =>
            new Matrix4x4 { M = System.Numerics.Matrix4x4.Transpose(local.M) }.MultiplyVector(normal).normalized;

        internal abstract bool LocalCast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBox => new(center, size);

        internal override bool LocalCast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            // Slab test: the ray enters the box where it has crossed all three near faces.
            t = 0f;
            normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 low = center - size * 0.5f, high = center + size * 0.5f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(direction, axis);
                if (System.MathF.Abs(d) < 1e-9f)
                {
                    if (o < Axis(low, axis) || o > Axis(high, axis)) return false;
                    continue;
                }
                float t1 = (Axis(low, axis) - o) / d, t2 = (Axis(high, axis) - o) / d;
                float sign = -1f;
                if (t1 > t2) (t1, t2, sign) = (t2, t1, 1f);
                if (t1 > near)
                {
                    near = t1;
                    normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                }
                far = System.MathF.Min(far, t2);
            }
            t = near;
            return near <= far && near >= 0f;
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBox => sharedMesh?.bounds ?? default;

        internal override bool LocalCast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            // Möller–Trumbore over every triangle, keeping the nearest front-facing hit.
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3[] v = sharedMesh?.vertices;
            int[] tri = sharedMesh?.triangles;
            for (int i = 0; tri != null && i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
                Vector3 p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (System.MathF.Abs(det) < 1e-9f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(direction, q) / det, d = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || d < 0f || d >= t) continue;
                t = d;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }

        public int sortingOrder { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; } = System.Array.Empty<Vector3>();

        public Il2CppStructArray<Vector3> normals { get; set; }

        public Il2CppStructArray<Vector2> uv { get; set; }

        public Il2CppStructArray<Vector2> uv2 { get; set; }

        public Il2CppStructArray<Color32> colors32 { get; set; }

        public Il2CppStructArray<int> triangles { get; set; } = System.Array.Empty<int>();

        /// <summary>
        /// Bounds change only through RecalculateBounds in this stub; Unity also recalculates them
        /// when a triangle array is assigned.
        /// </summary>
        public Bounds bounds { get; private set; }

        public bool Dynamic { get; private set; }

        public void MarkDynamic() => Dynamic = true;

        public void Clear()
        {
            vertices = System.Array.Empty<Vector3>();
            triangles = System.Array.Empty<int>();
            normals = null;
            uv = uv2 = null;
            colors32 = null;
        }

        public void RecalculateBounds()
        {
            Vector3[] points = vertices;
            Bounds result = new(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 point in points) result.Encapsulate(point);
            bounds = result;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>Shaders the stand-in render pipeline offers by name.</summary>
        public static readonly HashSet<string> Available = ["Universal Render Pipeline/Lit", "Standard", "Sprites/Default"];

        public bool isSupported { get; internal set; } = true;

        /// <summary>
        /// Each call builds a new Shader, so two finds of one name give objects that compare
        /// unequal, unlike Unity, which returns the one loaded shader.
        /// </summary>
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = [];

        public Material(Shader shader) => this.shader = shader;

        public Shader shader { get; }

        public Color color { get; set; } = Color.white;

        public Texture mainTexture { get; set; }

        /// <summary>
        /// These three names count as present whatever the shader is, and others count only once
        /// they have been set; Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string name) => name is "_BaseMap" or "_Smoothness" or "_Metallic" || properties.ContainsKey(name);

        public void SetFloat(string name, float value) => properties[name] = value;

        public void SetTexture(string name, Texture value) => properties[name] = value;

        public void SetVector(string name, Vector4 value) => properties[name] = value;
    }

    public abstract class Texture : Object
    {
        public int anisoLevel { get; set; }

        public abstract int width { get; }

        public abstract int height { get; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private int w, h;
        internal Color[] Pixels;

        /// <summary>
        /// The format and mipmap arguments are ignored; every texture is a plain Color array,
        /// zeroed on creation and on each resize.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                    System.Array.Fill(white.Pixels, Color.white);
                }
                return white;
            }
        }

        public override int width => w;

        public override int height => h;

        public int Applied { get; private set; }

        internal void Resize(int width, int height)
        {
            (w, h) = (width, height);
            Pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = color;
        }

        /// <summary>
        /// Out-of-range coordinates are clamped to the edge here; Unity clamps or repeats them
        /// according to the wrap mode, which starts as repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];

        /// <summary>
        /// Apply uploads nothing and only counts its calls in Applied.
        /// </summary>
        public void Apply() => Applied++;

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => Applied++;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, name = texture.name };
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes an 8-bit RGB or RGBA PNG into the texture, resizing it; Unity rows run bottom-up.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            try
            {
                byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
                if (data.Length < 8 || !data.Take(8).SequenceEqual(signature)) return false;
                int width = 0, height = 0, channels = 0;
                using System.IO.MemoryStream idat = new();
                for (int at = 8; at + 8 <= data.Length;)
                {
                    int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(System.MemoryExtensions.AsSpan(data, at));
                    string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    if (type == "IHDR")
                    {
                        width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(System.MemoryExtensions.AsSpan(data, at + 8));
                        height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(System.MemoryExtensions.AsSpan(data, at + 12));
                        // Only 8-bit, non-interlaced RGB or RGBA PNGs decode here, so JPG,
                        // greyscale, palette and 16-bit images give false, though Unity loads
                        // them.
                        if (data[at + 16] != 8 || data[at + 20] != 0) return false;
                        channels = data[at + 17] switch { 2 => 3, 6 => 4, _ => 0 };
                        if (channels == 0) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, at + 8, length);
                    else if (type == "IEND") break;
                    at += length + 12;
                }
                if (width <= 0 || height <= 0) return false;
                idat.Position = 0;
                using System.IO.Compression.ZLibStream z = new(idat, System.IO.Compression.CompressionMode.Decompress);
                int stride = width * channels;
                byte[] previous = new byte[stride], row = new byte[stride];
                texture.Resize(width, height);
                for (int y = 0; y < height; y++)
                {
                    int filter = z.ReadByte();
                    z.ReadExactly(row);
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i >= channels ? row[i - channels] : 0, up = previous[i];
                        int corner = i >= channels ? previous[i - channels] : 0;
                        row[i] += (byte)(filter switch
                        {
                            1 => left, 2 => up, 3 => (left + up) / 2, 4 => Paeth(left, up, corner), _ => 0,
                        });
                    }
                    for (int x = 0; x < width; x++)
                        texture.SetPixel(x, height - 1 - y, new Color32(row[x * channels], row[x * channels + 1],
                            row[x * channels + 2], channels == 4 ? row[x * channels + 3] : (byte)255));
                    (previous, row) = (row, previous);
                }
                return true;
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException or System.ArgumentException)
            {
                return false;
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float[] Data { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples + data.Length > samples * channels) return false;
            Data ??= new float[samples * channels];
            data.CopyTo(Data, offsetSamples);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public float spatialBlend { get; set; }

        /// <summary>
        /// Nothing plays on its own here: playOnAwake is only stored, whereas Unity starts the clip
        /// when the source wakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;

        /// <summary>
        /// isPlaying stays true until Stop, even past the end of a non-looping clip, where Unity
        /// would report false.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;
    }

    public enum KeyCode { None, Backspace = 8, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, RightShift = 303, LeftShift, RightControl, LeftControl, Mouse0 = 323, Mouse1, Mouse2 }

    /// <summary>Keys and buttons held this frame, set by the host through Press and Release.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = [], Pressed = [];

        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Pressed.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        /// <summary>Called by the host after each frame so GetKeyDown answers only once.</summary>
        public static void EndFrame() => Pressed.Clear();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        public static bool GetMouseButton(int button) => Held.Contains(KeyCode.Mouse0 + button);

        /// <summary>Pixels from the bottom-left, as Unity gives it.</summary>
        public static Vector3 mousePosition { get; set; } = new(Screen.width / 2f, Screen.height / 2f);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static int frameCount { get; private set; }

        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            frameCount++;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        /// <summary>GUI pixels from the top-left.</summary>
        public Vector2 mousePosition { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new();

        public GUIStyleState hover { get; } = new();
    }

    public static class GUI
    {
        /// <summary>One recorded draw: what kind, where, the text and the tint.</summary>
        public readonly record struct Draw(string Kind, Rect Area, string Text, Color Tint);

        /// <summary>Draws recorded during repaint events; the host clears it each frame.</summary>
        public static readonly List<Draw> Draws = [];

        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text) => Record("Box", position, text);

        /// <summary>
        /// The style is ignored, so a styled box is recorded exactly like a plain one.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);

        public static void Label(Rect position, string text) => Record("Label", position, text);

        private static void Record(string kind, Rect position, string text)
        {
            if (Event.current?.type == EventType.Repaint) Draws.Add(new(kind, position, text, color));
        }
    }

    /// <summary>Asset bundles as the game's Il2Cpp build loads them from bytes.</summary>
    public sealed class Il2CppAssetBundle(Dictionary<string, string> assets) : Object
    {
        public T LoadAsset<T>(string path) where T : Object =>
            typeof(T) == typeof(Shader) && assets.TryGetValue(path, out string shader) ? new Shader { name = shader } as T : null;
    }

    public static class Il2CppAssetBundleManager
    {
        /// <summary>
        /// Reads the stand-in bundle format: a first line "UnityFS stand-in", then "path=shader name"
        /// lines; anything else is not a bundle and yields null.
        /// </summary>
        public static Il2CppAssetBundle LoadFromMemory(byte[] data)
        {
            string[] lines = System.Text.Encoding.UTF8.GetString(data).Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0].Trim() != "UnityFS stand-in") return null;
            return new Il2CppAssetBundle(lines.Skip(1).Select(line => line.Trim().Split('=', 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
