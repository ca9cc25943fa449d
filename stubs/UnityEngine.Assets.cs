// Stand-in for the Unity engine's UnityEngine and UnityEngine.Rendering namespaces (physics, resources,
// asset bundles, textures, materials, renderers, lights): plain working replacement written from the
// plug-in's calls.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Rigidbody : Component { }

    // Registers itself with Physics. The base shape is a box (center/size in local space); a subclass
    // (e.g. terrain) overrides Raycast with its own shape.
    public class Collider : Component
    {
        public bool enabled = true;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public Collider() { Physics.colliders.Add(this); }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => Bounds.Enclosing(Bounds.Corners(transform, center, size * 0.5f), default);

        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            // Unlike Unity, this stub tests the ray against the world-axis box around the
            // collider's corners, not the rotated box itself. It also reports a hit at distance 0
            // when the origin is inside that box, whereas Unity's raycasts skip colliders they
            // start inside.
            if (!bounds.IntersectRay(ray, out var distance, out var normal) || distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        public const int DefaultRaycastLayers = ~4;

        // Nearest hit among enabled colliders on active objects whose layer is in the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (var c in colliders.ToArray())
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(ray, out var hit, maxDistance) && (!found || hit.distance < hitInfo.distance)) { hitInfo = hit; found = true; }
            }
            return found;
        }
    }

    public static class Resources
    {
        // Every live object of the type, including inactive ones and prefabs.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().Where(o => o).ToArray();
    }

    // Reads the stand-in bundle format, UTF-8 text, one entry a line ('#' starts a comment):
    //   prefab <assetPath> <objectName>
    //   part <name> <centerX> <centerY> <centerZ> <sizeX> <sizeY> <sizeZ>
    // Each part becomes a child of the last prefab with a MeshFilter (box mesh with those bounds) and
    // a MeshRenderer.
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var bundle = new AssetBundle();
            GameObject current = null;
            try
            {
                foreach (var raw in Encoding.UTF8.GetString(binary).Split('\n'))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f[0] == "prefab" && f.Length == 3)
                    {
                        current = new GameObject(f[2]);
                        bundle.assets[f[1]] = current; bundle.loaded.Add(current);
                    }
                    else if (f[0] == "part" && f.Length == 8 && current != null)
                    {
                        var v = f.Skip(2).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                        var part = new GameObject(f[1]);
                        part.transform.SetParent(current.transform, false);
                        var mesh = new Mesh { name = f[1], bounds = new Bounds(new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5])) };
                        part.AddComponent<MeshFilter>().sharedMesh = mesh;
                        part.AddComponent<MeshRenderer>();
                        bundle.loaded.Add(mesh);
                    }
                    else throw new FormatException("Bad bundle line: " + line);
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Debug.LogError("Failed to read AssetBundle: " + e.Message);
                bundle.Unload(true);
                return null;
            }
            if (bundle.assets.Count > 0) return bundle;
            bundle.Unload(true);
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out var o) && o is T t && t ? t : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in loaded) DestroyNow(o);
            DestroyNow(this);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored here; Unity keeps the format and allocates
        /// mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4) { name = "UnityWhite" });

        // Only the PNG header is read (width and height from IHDR); anything else is refused.
        public bool LoadImage(byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity's LoadImage also accepts JPEG and loads the pixel data. This stub keeps only
            // the PNG size and holds no pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            width = w; height = h;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties = new HashSet<string> { "_Color", "_MainTex" };

        // Every name is found, as a built-in shader; properties come from EngineHost.DeclareShader.
        public static Shader Find(string name)
        {
            if (found.TryGetValue(name, out var s) && s) return s;
            // Unity returns null for a shader name it does not have; this stub creates a shader
            // for any name instead.
            s = new Shader { name = name };
            if (EngineHost.shaderProperties.TryGetValue(name, out var extra)) s.properties.UnionWith(extra);
            return found[name] = s;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source)
        {
            if (!source) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }
        public bool HasProperty(string name) => shader && shader.properties.Contains(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Mesh : Object { public Bounds bounds; }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;

        // World-space box around the mesh bounds (or the line points for a line renderer).
        public Bounds bounds => Bounds.Enclosing(LocalPoints(), transform.position);
        internal virtual IEnumerable<Vector3> LocalPoints()
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh ? Bounds.Corners(transform, mesh.bounds.center, mesh.bounds.extents) : Enumerable.Empty<Vector3>();
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        public Vector3[] positions = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        public bool loop, useWorldSpace = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public void SetPositions(Vector3[] newPositions) => Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));
        internal override IEnumerable<Vector3> LocalPoints() => useWorldSpace ? positions : positions.Select(transform.TransformPoint);
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }
}
