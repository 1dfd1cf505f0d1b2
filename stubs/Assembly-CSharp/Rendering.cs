// Stand-in for the engine's rendering types: renderers, lines, trails, materials, shaders, meshes, textures, particles and animated meshes hold state and draw nothing.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class Mesh : Object
    {
        public int vertexCount;
        public int subMeshCount = 1;
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        public TextureDimension dimension = TextureDimension.Tex2D;
    }

    public class Texture2D : Texture
    {
        public Color32[] pixels32 = Array.Empty<Color32>();
        /// <summary>
        /// Hands back the stored array itself on each call, whereas Unity's GetPixels32 returns a
        /// new array of the texture's pixels and throws if the texture is not readable.
        /// </summary>
        public Color32[] GetPixels32() => pixels32;
    }

    /// <summary>A shader is its list of properties, by index.</summary>
    public class Shader : Object
    {
        public readonly List<(string Name, ShaderPropertyType Type)> properties = new List<(string, ShaderPropertyType)>();
        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].Type;
    }

    /// <summary>Named values: colours, vectors, floats and textures.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public bool isEmpty => Values.Count == 0;
        public bool HasProperty(string name) => Values.ContainsKey(name);
        public bool HasTexture(string name) => Values.TryGetValue(name, out var v) && v is Texture;
        public bool HasVector(string name) => Values.TryGetValue(name, out var v) && v is Vector4;
        public Color GetColor(string name) => Values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Vector4 GetVector(string name) => Values.TryGetValue(name, out var v) && v is Vector4 c ? c : default;
        public float GetFloat(string name) => Values.TryGetValue(name, out var v) && v is float c ? c : 0f;
        public Texture GetTexture(string name) => Values.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => Values[name] = value;
        public void SetVector(string name, Vector4 value) => Values[name] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetTexture(string name, Texture value) => Values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Values.Clear();
            foreach (var pair in other.Values) Values[pair.Key] = pair.Value;
        }
    }

    /// <summary>A shader with its property values.</summary>
    public class Material : Object
    {
        public Shader shader;
        private readonly MaterialPropertyBlock _values = new MaterialPropertyBlock();

        public bool HasProperty(string name)
        {
            foreach (var property in shader.properties) if (property.Name == name) return true;
            return false;
        }
        /// <summary>
        /// A property that was never set reads as zero here, whereas a Unity material starts from
        /// its shader's default values.
        /// </summary>
        public Color GetColor(string name) => _values.GetColor(name);
        public Vector4 GetVector(string name) => _values.GetVector(name);
        public float GetFloat(string name) => _values.GetFloat(name);
        public Texture GetTexture(string name) => _values.GetTexture(name);
        public void SetColor(string name, Color value) => _values.SetColor(name, value);
        public void SetTexture(string name, Texture value) => _values.SetTexture(name, value);
        /// <summary>
        /// Nothing in this class can store a vector, so the _ST entry is never found: tiling always
        /// reads as (1, 1) and offset as (0, 0), whereas Unity returns the material's actual tiling
        /// and offset.
        /// </summary>
        public Vector2 GetTextureScale(string name) { var st = _values.HasVector(name + "_ST") ? _values.GetVector(name + "_ST") : new Vector4(1f, 1f, 0f, 0f); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { var st = _values.HasVector(name + "_ST") ? _values.GetVector(name + "_ST") : new Vector4(1f, 1f, 0f, 0f); return new Vector2(st.z, st.w); }
        public Vector2 mainTextureScale => GetTextureScale("_MainTex");
        public Vector2 mainTextureOffset => GetTextureOffset("_MainTex");
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// A plain array field holding the same objects that sharedMaterial reads, whereas Unity's
        /// materials property returns per-renderer copies of the materials.
        /// </summary>
        public Material[] materials = Array.Empty<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public Material sharedMaterial => materials.Length > 0 ? materials[0] : null;
        public Il2CppReferenceArray<Material> sharedMaterials => new Il2CppReferenceArray<Material>(materials);

        /// <summary>The renderer-wide block (no index) or the block of one material slot.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (_blocks.TryGetValue(materialIndex, out var block)) properties.CopyFrom(block);
            else properties.Values.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _blocks[materialIndex] = block;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>A polyline with widths and colours.</summary>
    public class LineRenderer : Renderer
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => _positions.Count;
            set
            {
                while (_positions.Count < value) _positions.Add(Vector3.zero);
                if (_positions.Count > value) _positions.RemoveRange(value, _positions.Count - value);
            }
        }
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    /// <summary>The trail a moving object leaves: a point is added each frame it moves while emitting.</summary>
    public class TrailRenderer : Renderer
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        public bool emitting = true;
        public float startWidth = 1f, endWidth = 0f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount => _positions.Count;
        public Vector3 GetPosition(int index) => _positions[index];
        public void AddPosition(Vector3 position) => _positions.Add(position);
        public void Clear() => _positions.Clear();

        /// <summary>
        /// Points are capped by count here, dropping the oldest once there are more than 32, and
        /// are spaced by 0.01 units of movement; Unity drops them by age using the trail's time and
        /// spaces them by minVertexDistance.
        /// </summary>
        internal void Track()
        {
            if (!emitting) return;
            if (_positions.Count == 0 || (_positions[^1] - transform.position).sqrMagnitude > 1e-4f) _positions.Add(transform.position);
            if (_positions.Count > 32) _positions.RemoveAt(0);
        }
    }

    public class AudioSource : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    /// <summary>Emits particles at its rate while playing; each lives its lifetime and drifts with its velocity.</summary>
    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 m_Position, m_Velocity, m_InitialVelocity, m_Rotation, m_StartSize, m_AxisOfRotation, m_AngularVelocity;
            public float m_Lifetime, m_StartLifetime;
            public Color32 m_StartColor;
            public uint m_RandomSeed, m_ParentRandomSeed, m_Flags;
            public int m_MeshIndex;
        }

        public struct EmissionModule
        {
            internal ParticleSystem System;
            public bool enabled { get => System._emitting; set => System._emitting = value; }
        }

        public struct MainModule
        {
            internal ParticleSystem System;
            public ParticleSystemSimulationSpace simulationSpace { get => System._space; set => System._space = value; }
            public Transform customSimulationSpace { get => System._customSpace; set => System._customSpace = value; }
        }

        private readonly List<Particle> _particles = new List<Particle>();
        private bool _emitting = true;
        private ParticleSystemSimulationSpace _space;
        private Transform _customSpace;
        private float _emitted;
        public float rate = 10f;
        public float lifetime = 1f;
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public float time { get; private set; }
        /// <summary>
        /// randomSeed and useAutoRandomSeed are never read, and each particle's seed comes from
        /// Random.Range, so turning off the automatic seed does not make runs repeat as it does in
        /// Unity.
        /// </summary>
        public uint randomSeed;
        public bool useAutoRandomSeed = true;

        public int particleCount => _particles.Count;
        public EmissionModule emission => new EmissionModule { System = this };
        public MainModule main => new MainModule { System = this };

        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; isPaused = false; }
        public void Pause(bool withChildren) { isPaused = true; }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            isPaused = false;
            time = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _particles.Clear();
        }

        /// <summary>Runs the system forward by this much time at once.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // Step does nothing unless the system is playing and not paused, so a stopped system
            // does not advance here, whereas Unity's Simulate runs even a stopped system and
            // leaves it paused; fixedTimeStep is ignored, and time always moves in steps of 0.05.
            if (restart) { _particles.Clear(); time = 0f; }
            for (float step = 0f; step < t; step += 0.05f) Step(Math.Min(0.05f, t - step));
        }

        public int GetParticles(Il2CppStructArray<Particle> particles, int size)
        {
            int count = Math.Min(size, _particles.Count);
            for (int i = 0; i < count; i++) particles[i] = _particles[i];
            return count;
        }

        public void SetParticles(Il2CppStructArray<Particle> particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < size; i++) _particles.Add(particles[i]);
        }

        internal void Step(float dt)
        {
            if (!isPlaying || isPaused) return;
            time += dt;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.m_Lifetime -= dt;
                p.m_Position += p.m_Velocity * dt;
                if (p.m_Lifetime <= 0f) _particles.RemoveAt(i); else _particles[i] = p;
            }
            if (!_emitting) return;
            for (_emitted += rate * dt; _emitted >= 1f; _emitted--)
            {
                var seed = (uint)Random.Range(1, int.MaxValue);
                _particles.Add(new Particle
                {
                    m_Position = _space == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    m_Velocity = new Vector3(Random.Range(-1f, 1f), 1f, Random.Range(-1f, 1f)),
                    m_StartSize = Vector3.one * 0.2f,
                    m_Lifetime = lifetime, m_StartLifetime = lifetime,
                    m_StartColor = new Color32(255, 255, 255, 255), m_RandomSeed = seed,
                });
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube }
}

namespace Il2CppTMPro
{
    /// <summary>A text label; it holds its text.</summary>
    public class TextMeshProUGUI
    {
        public string text;
    }
}

namespace Il2Cpp
{
    public class MeshAnimation
    {
        public Il2CppSystem.Collections.Generic.List<UnityEngine.Mesh> Meshes = new Il2CppSystem.Collections.Generic.List<UnityEngine.Mesh>();
    }

    public class AnimationSO : UnityEngine.Object
    {
        public int AnimationFPS = 12;
        public Il2CppSystem.Collections.Generic.List<MeshAnimation> Animations = new Il2CppSystem.Collections.Generic.List<MeshAnimation>();
    }

    /// <summary>Flip-book animation: shows its meshes in turn on its filter; it stops while paused.</summary>
    public class AnimatedMesh : UnityEngine.MonoBehaviour
    {
        public UnityEngine.MeshFilter Filter;
        public AnimationSO AnimationSO;
        public int AnimationIndex;
        public Il2CppSystem.Collections.Generic.List<UnityEngine.Mesh> AnimationMeshes = new Il2CppSystem.Collections.Generic.List<UnityEngine.Mesh>();
        public bool paused;
        public int Tick;

        public void Pause() => paused = true;
        public void UnPause() => paused = false;

        private void Update()
        {
            if (paused || Il2CppAssets.Scripts.Utility.MyTime.paused) return;
            Tick++;
            var frames = AnimationMeshes.Count > 0 ? AnimationMeshes : AnimationSO?.Animations.Count > AnimationIndex ? AnimationSO.Animations[AnimationIndex].Meshes : null;
            if (Filter != null && frames != null && frames.Count > 0) Filter.sharedMesh = frames[Tick % frames.Count];
        }
    }
}
