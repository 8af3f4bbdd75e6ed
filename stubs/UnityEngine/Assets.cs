// Stand-in for UnityEngine's assets and simple components (textures, sprites, fonts, materials, audio, renderers, colliders, raycasts, Resources) (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Texture : Object
    {
        protected Texture() { s_assets.Add(this); }
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height) { Init(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Init(width, height); }
        void Init(int w, int h) { width = w; height = h; m_pixels = new Color[Math.Max(0, w * h)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Uploads nothing; the pixels stay only in this object's array.
        /// </summary>
        public void Apply() { }
        // reads the size from a PNG header; the pixels are left opaque white
        internal bool LoadFromBytes(byte[] data)
        {
            // JPEG data, which Unity's LoadImage also decodes, gives false here, as does any data
            // not starting with the PNG signature bytes checked.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            Init((data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19], (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23]);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Color.white;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadFromBytes(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        Sprite() { s_assets.Add(this); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>
        /// Pivot, pixelsPerUnit, extrude and meshType are dropped; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, border = border, name = texture != null ? texture.name : "" };
    }

    public sealed class Font : Object
    {
        public Font() { s_assets.Add(this); }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, float> s_globalFloats = new Dictionary<string, float>();
        /// <summary>
        /// Values are only stored; no GetGlobalFloat reads them back here.
        /// </summary>
        public static void SetGlobalFloat(string name, float value) => s_globalFloats[name] = value;
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }

    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual (Vector3 min, Vector3 max) Box() { var p = transform.position; return (p, p); }
        // slab test of a ray against the collider's axis-aligned box
        internal bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.up;
            var (mn, mx) = Box();
            float tmin = 0f, tmax = maxDistance; int axisHit = -1; float sign = 1;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z }, lo = { mn.x, mn.y, mn.z }, hi = { mx.x, mx.y, mx.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i], s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axisHit = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray starting inside the box keeps tmin at 0, so it hits at distance 0 with normal
            // up, whereas Unity reports no hit for a collider containing the origin.
            distance = tmin;
            if (axisHit >= 0) normal = new Vector3(axisHit == 0 ? sign : 0, axisHit == 1 ? sign : 0, axisHit == 2 ? sign : 0);
            return true;
        }
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3 min, Vector3 max) Box()
        {
            // A rotated box is tested as the axis-aligned box spanned by one transformed diagonal,
            // not as Unity's oriented box.
            Vector3 c = transform.TransformPoint(center), s = transform.TransformPoint(center + size * 0.5f) - transform.TransformPoint(center - size * 0.5f);
            Vector3 h = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
            return (c - h, c + h);
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    // Raycasts test the boxes of the enabled colliders of active objects (the stand-in has no physics engine).
    public static class Physics
    {
        public const int AllLayers = -1;
        /// <summary>
        /// Does nothing; raycasts here read transform positions directly.
        /// </summary>
        public static void SyncTransforms() { }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Raycast(origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit { m_Collider = c, distance = d, point = origin + dir * d, normal = n });
            }
            // Hits come sorted nearest first; Unity leaves the order of RaycastAll undefined.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
    }

    public static class Resources
    {
        // live objects, inactive ones and the prefabs of StandInHost.NewPrefab
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects(typeof(T), true).Concat(StandInHost.PrefabObjects(typeof(T))).Distinct().Cast<T>().ToArray();
        public static T Load<T>(string path) where T : Object => StandInHost.Resources.TryGetValue(path, out var o) && o is T t && t ? t : null;
    }
}
