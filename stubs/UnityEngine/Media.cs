// Stand-in for the Unity engine's rendering, UI, audio and events (UnityEngine, UnityEngine.UI,
// UnityEngine.Audio, UnityEngine.Events). Nothing is drawn or played: each keeps the values set on
// it and its state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        /// The first active camera of the scene.
        public static Camera main
        {
            // Takes the first enabled camera found, whereas Unity's Camera.main only considers
            // enabled cameras tagged MainCamera.
            get { foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.isActiveAndEnabled) return c; return null; }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color32[width * height]; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                return white;
            }
        }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader, whereas Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        /// <summary>
        /// A field kept apart from the SetColor values. In Unity this property is the _Color
        /// property, so SetColor with _Color would change it there but not here.
        /// </summary>
        public Color color = Color.white;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string key, float value) => floats[key] = value;
        public void SetColor(string key, Color value) => colors[key] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Mesh : Object
    {
        private readonly List<int[]> triangles = new List<int[]>();
        public Vector3[] vertices = new Vector3[0];
        public int subMeshCount
        {
            get => triangles.Count;
            set { while (triangles.Count < value) triangles.Add(new int[0]); if (triangles.Count > value) triangles.RemoveRange(value, triangles.Count - value); }
        }
        public void SetTriangles(int[] indices, int submesh) => triangles[submesh] = (int[])indices.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }

        [SerializeField] private MinMaxGradient startColor;
        public MainModule main => new MainModule { system = this };
        public bool isPlaying { get; private set; }
        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            // Nothing here ever sets isPlaying back to false, whereas in Unity a non-looping
            // system stops after its duration.
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = true;
        }
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying becomes true whenever a clip is set and stays so until Stop, whereas Unity
        /// clears it when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}
