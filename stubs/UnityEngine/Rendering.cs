// Stand-in for Unity's rendering types (renderers, materials, shaders, textures, lights, particles, animator, camera); engine stand-in, not the real engine. Nothing is drawn: these hold data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Unity returns null for a shader name it cannot find, but this stub never does: it makes
        /// and caches a new Shader for any name, so a misspelt name still yields a usable shader.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        [SerializeField] Color[] pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        /// <summary>
        /// Unity clamps or repeats coordinates outside the texture according to its wrap mode, but
        /// this stub ignores such writes and never looks at wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Empty in this stub, unlike Unity, where Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Mesh : Object { }

    public class Material : Object
    {
        Dictionary<int, object> props = new Dictionary<int, object>();
        public Shader shader;
        public Vector2 mainTextureOffset;
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            props[Shader.PropertyToID("_Color")] = Color.white;
            props[Shader.PropertyToID("_MainTex")] = null;
        }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; mainTextureOffset = source.mainTextureOffset;
            props = new Dictionary<int, object>(source.props);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue(Shader.PropertyToID("_MainTex"), out var t) ? t as Texture : null; set => props[Shader.PropertyToID("_MainTex")] = value; }
        /// <summary>
        /// Unity answers from the shader's declared properties, but here only properties already
        /// set on this material count. The constructor presets _Color and _MainTex, so those two
        /// are always true, and any other name is true only after a Set call.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int id) => props.ContainsKey(id);
        public void SetColor(string name, Color c) => props[Shader.PropertyToID(name)] = c;
        public void SetColor(int id, Color c) => props[id] = c;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => props.TryGetValue(id, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float f) => props[Shader.PropertyToID(name)] = f;
        public void SetFloat(int id, float f) => props[id] = f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => props.TryGetValue(id, out var v) && v is float f ? f : 0f;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(int id, float f) => values[id] = f;
        public void SetFloat(string name, float f) => values[Shader.PropertyToID(name)] = f;
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetColor(string name, Color c) => values[Shader.PropertyToID(name)] = c;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool forceRenderingOff;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        /// <summary>
        /// Unity's material getter gives this renderer its own copy of the shared material on first
        /// access, but this stub returns the shared one. A change made through it therefore reaches
        /// every renderer that shares that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// Unity gives the world bounds of the rendered mesh, but this stub ignores any mesh. It
        /// returns a box centred on the transform whose size is the absolute lossy scale, so an
        /// unscaled object gets a 1×1×1 box.
        /// </summary>
        public virtual Bounds bounds
        {
            get { var s = transform.lossyScale; return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))); }
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); foreach (var kv in block.values) dest.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock src) { block.values.Clear(); if (src != null) foreach (var kv in src.values) block.values[kv.Key] = kv.Value; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    /// <summary>
    /// Unity's mesh getter makes a per-object copy of the shared mesh, but here mesh and sharedMesh
    /// are the same field.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        public bool useWorldSpace = true;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public Gradient colorGradient = new Gradient();
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => m_Positions[i] = p;
        public Vector3 GetPosition(int i) => m_Positions[i];
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetEnd(value, true); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetEnd(value, false); }
        void SetEnd(Color c, bool start)
        {
            Color s = start ? c : startColor, e = start ? endColor : c;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) });
            colorGradient = g;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        /// <summary>
        /// Unity interpolates between keys with Hermite curves built from the tangents, but this
        /// stub ignores inTangent and outTangent and interpolates linearly. With keys (0,0) and
        /// (2,4), Evaluate(1) gives 2.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1f;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == 0 && t <= colorKeys[0].time) { c = colorKeys[0].color; break; }
                if (i > 0 && t <= colorKeys[i].time) { c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t)); break; }
                c = colorKeys[i].color;
            }
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == 0 && t <= alphaKeys[0].time) { a = alphaKeys[0].alpha; break; }
                if (i > 0 && t <= alphaKeys[i].time) { a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t)); break; }
                a = alphaKeys[i].alpha;
            }
            c.a = a;
            return c;
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystem : Component
    {
        [SerializeField] bool playing;
        public bool isPlaying => playing && gameObject.activeInHierarchy;
        public void Play() => Play(true);
        public void Play(bool withChildren) { playing = true; if (withChildren) foreach (var p in Children()) p.playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// The stop behaviour argument is ignored. Unity clears live particles for
        /// StopEmittingAndClear, but no particles exist in this stub, so stopping only clears the
        /// playing flags.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (withChildren) foreach (var p in Children()) p.playing = false;
        }
        ParticleSystem[] Children() => GetComponentsInChildren<ParticleSystem>(true);

        // the modules' state
        public float m_Duration = 5f;
        public bool m_Loop = true;
        public MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_GravityModifier = 0f;
        public MinMaxGradient m_StartColor = Color.white;
        public ParticleSystemSimulationSpace m_SimulationSpace;
        public int m_MaxParticles = 1000;
        public bool m_PlayOnAwake = true;
        public bool m_EmissionEnabled = true;
        public MinMaxCurve m_RateOverTime = 10f;
        public Burst[] m_Bursts = new Burst[0];
        public bool m_ShapeEnabled = true;
        public ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        public float m_ShapeRadius = 1f;
        public bool m_ColorOverLifetimeEnabled;
        public MinMaxGradient m_ColorOverLifetime = Color.white;
        public bool m_SizeOverLifetimeEnabled;
        public MinMaxCurve m_SizeOverLifetime = 1f;
        public bool m_LimitVelocityEnabled;
        public float m_Dampen;
        public MinMaxCurve m_Limit = 1f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityModifier; set => s.m_GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.m_Bursts = (Burst[])bursts.Clone();
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ColorOverLifetimeEnabled; set => s.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.m_ColorOverLifetime; set => s.m_ColorOverLifetime = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOverLifetimeEnabled; set => s.m_SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => s.m_SizeOverLifetime; set => s.m_SizeOverLifetime = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_LimitVelocityEnabled; set => s.m_LimitVelocityEnabled = value; }
            public float dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve limit { get => s.m_Limit; set => s.m_Limit = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve(f);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
            public Burst(float time, float count) { this.time = time; this.count = count; }
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }
    public struct AnimatorStateInfo { public int fullPathHash; }

    public class Animator : Behaviour
    {
        [SerializeField] List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, float> values = new Dictionary<int, float>();
        public float speed = 1f;
        static readonly string[] Priority = { "Tumbling", "Jumping", "Falling", "Sprinting", "Moving" };

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();
        // Not Unity API: the stand-in's way to give an animator the parameters its controller would have.
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            if (m_Parameters.Exists(p => p.name == name)) return;
            m_Parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }
        /// <summary>
        /// Unity computes its hash differently, so these numbers need not equal Unity's. Hashes
        /// used with this animator must come from this method.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char ch in name ?? "") { h ^= ch; h *= 16777619; }
                return (int)h;
            }
        }
        float Get(int id) => values.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool v) => values[StringToHash(name)] = v ? 1f : 0f;
        public void SetBool(int id, bool v) => values[id] = v ? 1f : 0f;
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetFloat(string name, float v) => values[StringToHash(name)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        /// <summary>
        /// Unity resets a trigger once a transition consumes it, but here the value stays 1 until
        /// it is set again through SetBool or SetFloat.
        /// </summary>
        public void SetTrigger(string name) => values[StringToHash(name)] = 1f;
        public void SetTrigger(int id) => values[id] = 1f;
        /// <summary>
        /// Always false in this stub, whereas Unity reports the layer's actual transition state.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        /// <summary>
        /// The layer index is ignored, and no controller is run. The state is the first name in
        /// Priority whose bool reads true, else Idle. With Falling and Moving both true, the hash
        /// is that of "Falling".
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string state = "Idle";
            foreach (var p in Priority) if (GetBool(p)) { state = p; break; }
            return new AnimatorStateInfo { fullPathHash = StringToHash(state) };
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 70f;
        public static Camera main
        {
            get
            {
                foreach (var b in Engine.behaviours)
                    if (b is Camera c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        /// <summary>
        /// This stub always uses a perspective projection over the whole screen from fieldOfView,
        /// while Unity uses the camera's own pixel rect and its orthographic setting. A depth under
        /// 1e-5 in magnitude is replaced by 1e-5 for the division, and the unclamped depth is
        /// returned as z.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var d = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float z = d.z;
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float zz = Mathf.Abs(z) < 1e-5f ? 1e-5f : z;
            return new Vector3(Screen.width * 0.5f + d.x / zz * f, Screen.height * 0.5f + d.y / zz * f, z);
        }
    }
}
