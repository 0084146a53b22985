// Stand-in for UnityEngine (core, physics, audio and 2D modules). Not the engine: nothing is drawn or
// heard. The math is real, objects live in a registry that the searches and the ray test walk, and
// Time moves only when the host calls Time.Advance.
using System.Collections.Generic;
using System.Linq;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y;

        public void Normalize()
        {
            float m = magnitude;
            this = m > 1e-5f ? this * (1f / m) : zero;
        }

        public static Vector2 ClampMagnitude(Vector2 v, float max) => v.magnitude > max ? v * (max / v.magnitude) : v;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => Mathf.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero vector gives NaN components here, while Unity's normalized returns zero for a
        /// near-zero vector.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        // Unity's left-handed forward is +z, so the basis is built from forward and up as it is.
        public static Quaternion LookRotation(Vector3 forward)
        {
            var m = N.Matrix4x4.CreateWorld(N.Vector3.Zero, -forward.normalized.ToNumerics(), N.Vector3.UnitY);
            return new Quaternion { q = N.Quaternion.CreateFromRotationMatrix(m) };
        }

        public static Quaternion Inverse(Quaternion r) => new Quaternion { q = N.Quaternion.Inverse(r.q) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion r, Vector3 v) => Vector3.From(N.Vector3.Transform(v.ToNumerics(), r.q));
    }

    public static class Mathf
    {
        public const float PI = (float)System.Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float v) => System.MathF.Abs(v);
        public static float Sqrt(float v) => System.MathF.Sqrt(v);
        public static float Exp(float v) => System.MathF.Exp(v);
        public static float Log(float v) => System.MathF.Log(v);
        public static float Pow(float v, float p) => System.MathF.Pow(v, p);
        public static float Sin(float v) => System.MathF.Sin(v);
        public static float Tan(float v) => System.MathF.Tan(v);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct LayerMask
    {
        public int value;
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// Here this is the same clock as realtimeSinceStartup. In Unity it is fixed at the start
        /// of each frame while realtimeSinceStartup keeps moving.
        /// </summary>
        public static float unscaledTime => realtimeSinceStartup;
        public static float unscaledDeltaTime { get; private set; }

        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();

        public static int Range(int min, int max) => _rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // The stand-in never unloads a scene, so every object already survives a load.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Component => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string value) => tag == value;
        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // Scale does not move children here: nothing that the mod parents sits under a scaled object.
    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent = p;
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform c = this; c != null; c = c.parent)
                if (c == t) return true;
            return false;
        }
    }

    public class RenderTexture : Object
    {
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        /// <summary>
        /// The near plane starts at 0.01 here, while a new Unity camera starts at 0.3.
        /// </summary>
        public float nearClipPlane = 0.01f;
        public float depth;
        public RenderTexture targetTexture;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public abstract class Collider : Behaviour
    {
        // Distance along a unit ray to where it enters this collider; a ray starting inside does not hit.
        internal abstract bool Enter(Vector3 origin, Vector3 dir, out float distance);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override bool Enter(Vector3 origin, Vector3 dir, out float distance)
        {
            Vector3 oc = origin - transform.position;
            float b = Vector3.Dot(oc, dir);
            float c = Vector3.Dot(oc, oc) - radius * radius;
            float disc = b * b - c;
            distance = -b - Mathf.Sqrt(Mathf.Max(0f, disc));
            return c > 0f && disc >= 0f && distance >= 0f;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// queryTriggerInteraction is ignored, since colliders in this stub have no trigger
        /// setting; Unity uses it to include or skip trigger colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Enter(origin, dir, out float d) && d <= maxDistance && (hitInfo.collider == null || d < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = c, distance = d, point = origin + dir * d };
            }
            return hitInfo.collider != null;
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing here, while Unity's Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Every argument is dropped and an empty sprite comes back, while Unity's sprite keeps its
        /// texture, rect, pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public class SpriteRenderer : Behaviour
    {
        public Sprite sprite;
        public int sortingOrder;
        public Color color = Color.white;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class AudioClip : Object
    {
        private float[] _data;
        private int _samples, _frequency;

        public float length => _samples / (float)_frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _data = new float[lengthSamples * channels], _samples = lengthSamples, _frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip;
        /// <summary>
        /// playOnAwake is only stored here, while Unity starts the clip when a source with it set
        /// awakes.
        /// </summary>
        public bool loop, playOnAwake = true, bypassListenerEffects, bypassReverbZones;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        /// <summary>
        /// Playback ends after clip.length seconds on the unscaled clock whatever the pitch, while
        /// in Unity a pitch above 1 ends it sooner.
        /// </summary>
        public bool isPlaying => _playing && (loop || clip == null || Time.unscaledTime < _startedAt + clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() => _playing = false;
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }
}
