// Stand-in for Unity's UnityEngine runtime services (plain C#, no engine): the frame loop a host drives,
// Time, Application, Debug, Resources, JsonUtility, scenes, and textures and sprites as plain pixel arrays.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: it runs frames as Unity's player loop does.</summary>
    public static class Host
    {
        /// <summary>
        /// Fakes the engine with static state: game objects are registered here, destroys are
        /// queued, and the frame counter and clock are advanced. Textures hold plain color arrays
        /// that blits and reads copy between.
        /// </summary>
        internal static readonly List<GameObject> objects = new();
        static readonly List<Object> doomed = new();

        internal static void QueueDestroy(Object obj) { if (!doomed.Contains(obj)) doomed.Add(obj); }

        /// <summary>One frame: Start on new live behaviours, LateUpdate on live ones, then destroys, then time advances.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            // Unlike Unity's player loop, Update is never sent here, only Start and LateUpdate.
            foreach (var b in LiveBehaviours().Where(b => !b.started).ToList())
                if (b.live && !b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in LiveBehaviours().ToList())
                if (b.live && b.started) b.Send("LateUpdate");
            while (doomed.Count > 0) { var obj = doomed[0]; doomed.RemoveAt(0); if (!obj.destroyed) obj.DestroyNow(); }
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
        }

        static IEnumerable<Behaviour> LiveBehaviours() =>
            objects.ToList().SelectMany(g => g.components.ToList()).OfType<Behaviour>().Where(b => b.live);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Settable here, whereas Unity's version is read-only and comes from the player settings.
        /// </summary>
        public static string version { get; set; } = "0.8.071";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();

        /// <summary>Registers an inactive-in-scene asset under a path, as a Resources folder would hold it.</summary>
        public static void Add(string path, GameObject asset)
        {
            foreach (var go in asset.Subtree()) go.asset = true;
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var o) ? o as T : null;
    }

    /// <summary>Public fields (and nested serializable values) to and from JSON.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new() { IncludeFields = true };
        /// <summary>
        /// Built on System.Text.Json, which also writes public properties and skips private fields
        /// marked SerializeField, both unlike Unity's JsonUtility.
        /// </summary>
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpritePackingMode { Tight, Rectangle }
    public enum SpritePackingRotation { None, Any }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Font : Object { }
    public sealed class Material : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        internal Color[] pixels;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a block of the active render texture into this texture at destX, destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.pixels[((int)source.y + y) * from.width + (int)source.x + x]);
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }

        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always a fresh texture, where Unity reuses pooled ones, and ReleaseTemporary does
        /// nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Nearest-neighbour copy: each destination pixel samples source UV offset + scale * (its UV).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Ignores the source's filterMode and wrapMode, always sampling the nearest pixel and
            // clamping, where Unity honours them.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = offset.x + scale.x * (x + .5f) / dest.width, v = offset.y + scale.y * (y + .5f) / dest.height;
                    int sx = Math.Clamp((int)(u * source.width), 0, source.width - 1), sy = Math.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + sx];
                }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public bool packed { get; set; }
        public SpritePackingMode packingMode { get; set; } = SpritePackingMode.Rectangle;
        public SpritePackingRotation packingRotation { get; set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border };
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }
}
