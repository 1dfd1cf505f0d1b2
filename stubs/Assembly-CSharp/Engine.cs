// Stand-in for the Unity engine core: objects, game objects, components, transforms, scenes, time, GUI and the frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }

        /// <summary>Assets (anything not in a scene) are kept so Resources can find them.</summary>
        public Object()
        {
            if (this is not GameObject && this is not Component) StandIn.Engine.Assets.Add(this);
        }
        public int GetInstanceID() => _instanceId;
        public override string ToString() => name;

        /// <summary>A destroyed object compares equal to null, as the engine's objects do.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and removal from the registry.
        /// Unity defers Destroy until after the current Update loop, so the object stays usable for
        /// the rest of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) { c.Destroyed = true; c.gameObject.RemoveComponent(c); }
            else obj.Destroyed = true;
        }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once. Unity waits that many seconds
        /// before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>Deep-clones a game object's hierarchy; references inside it point at the clones.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new System.ArgumentException("Only game objects and components can be instantiated.");
            var clones = new Dictionary<Object, Object>();
            var clone = CloneTree(go, clones);
            clone.name = go.name + "(Clone)";
            foreach (var copy in clones.Values) Remap(copy, clones);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            return original is GameObject ? (T)(Object)clone : (T)clones[original];
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> clones)
        {
            var copy = new GameObject(original.name) { tag = original.tag, layer = original.layer };
            copy.SetActive(original.activeSelf);
            clones[original] = copy;
            clones[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.Components.Where(c => c is not Transform).ToArray())
            {
                var cloned = (Component)component.MemberwiseClone();
                cloned.Refresh();
                if (cloned is MonoBehaviour behaviour) behaviour.Awoken = behaviour.Started = false;
                copy.Attach(cloned);
                clones[component] = cloned;
            }
            foreach (var child in original.transform.Children.ToArray())
                CloneTree(child.gameObject, clones).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Points fields (and arrays and lists in them) that refer into the original hierarchy at the clones.</summary>
        private static void Remap(Object copy, Dictionary<Object, Object> clones)
        {
            if (copy is not Component) return;
            for (var type = copy.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(copy);
                    if (value is Object target && clones.TryGetValue(target, out var mapped)) field.SetValue(copy, mapped);
                    else if (value is System.Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var remapped = (System.Array)array.Clone();
                        for (int i = 0; i < remapped.Length; i++)
                            if (remapped.GetValue(i) is Object item && clones.TryGetValue(item, out var mappedItem)) remapped.SetValue(mappedItem, i);
                        field.SetValue(copy, remapped);
                    }
                    else if (value is System.Collections.IList list && value.GetType().IsGenericType
                             && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        var remapped = (System.Collections.IList)System.Activator.CreateInstance(value.GetType());
                        foreach (var item in list) remapped.Add(item is Object o && clones.TryGetValue(o, out var m) ? m : item);
                        field.SetValue(copy, remapped);
                    }
                }
        }

        /// <summary>A clone is a new object: new pointer and instance id.</summary>
        internal void Refresh()
        {
            _instanceId = ++_nextInstanceId;
            Destroyed = false;
            RefreshPointer();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.SetSceneRecursive(SceneManager.DontDestroyOnLoadScene);
        }

        /// <summary>Active objects of loaded scenes.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => StandIn.Engine.Find<T>(includeInactive: false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => StandIn.Engine.Find<T>(includeInactive: false).FirstOrDefault();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            StandIn.Engine.GameObjects.Add(this);
        }

        public Transform transform { get; }
        public Scene scene { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, and no OnEnable or OnDisable is sent. Unity calls those on
        /// the object's behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>
        /// The new behaviour gets Awake only on the next Engine.Update. Unity calls Awake inside
        /// AddComponent when the game object is active.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal IEnumerable<Component> Components => _components;

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive))
                    yield return go;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal void SetSceneRecursive(Scene value)
        {
            scene = value;
            foreach (var child in transform.Children) child.gameObject.SetSceneRecursive(value);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var behaviour in _components.OfType<MonoBehaviour>().ToArray()) StandIn.Engine.Send(behaviour, "OnDestroy");
            transform.SetParent(null);
            foreach (var component in _components) component.Destroyed = true;
            Destroyed = true;
            StandIn.Engine.GameObjects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Script base: the frame loop calls Awake, Start, FixedUpdate, Update and LateUpdate where a subclass declares them.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        /// <summary>Steps the routine once a frame until it ends or this behaviour is destroyed.</summary>
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            // The first step runs at the next Engine.Update, and every later step takes exactly
            // one frame, whatever the routine yields. Unity runs the routine up to its first yield
            // inside StartCoroutine and honours yield instructions such as WaitForSeconds. Here a
            // routine is dropped only when its owner is destroyed, while Unity also stops it when
            // the game object is deactivated.
            StandIn.Engine.Coroutines.Add((this, routine));
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        internal IReadOnlyList<Transform> Children => _children;

        /// <summary>World position: the parent's position plus the local offset (parents do not rotate or scale children).</summary>
        public Vector3 position
        {
            // Parent rotation and scale are ignored here. In Unity, world position comes through
            // the parent's full transform, so a rotated or scaled parent moves its children's
            // world positions.
            get => parent == null ? _localPosition : parent.position + _localPosition;
            set => _localPosition = parent == null ? value : value - parent.position;
        }
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        /// <summary>
        /// World and local rotation are one value here, and parent rotation is never composed in.
        /// In Unity, rotation is the parent's rotation times localRotation.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position) => this.position + TransformVector(position);
        public Vector3 InverseTransformPoint(Vector3 position) => InverseTransformVector(position - this.position);
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(vector, lossyScale);
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var local = Quaternion.Inverse(rotation) * vector;
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (newParent != null) gameObject.SetSceneRecursive(newParent.gameObject.scene);
            if (worldPositionStays) position = world;
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
        /// <summary>
        /// Only a direct child whose name matches exactly is found. Unity's Transform.Find also
        /// accepts slash-separated paths into deeper descendants.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Approximate equality, as the engine's vectors compare.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public void Normalize() => this = normalized;
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) => vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var delta = target - current;
            float distance = delta.magnitude;
            return distance <= maxDistanceDelta || distance == 0f ? target : current + delta / distance * maxDistanceDelta;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation by z, then x, then y degrees, the engine's order.</summary>
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            const float half = MathF.PI / 360f;
            float cx = MathF.Cos(ex * half), sx = MathF.Sin(ex * half);
            float cy = MathF.Cos(ey * half), sy = MathF.Sin(ey * half);
            float cz = MathF.Cos(ez * half), sz = MathF.Sin(ez * half);
            return new Quaternion(
                sx * cy * cz + cx * sy * sz,
                cx * sy * cz - sx * cy * sz,
                cx * cy * sz - sx * sy * cz,
                cx * cy * cz + sx * sy * sz);
        }
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                const float deg = 180f / MathF.PI;
                float sinX = Math.Clamp(2f * (w * x - y * z), -1f, 1f);
                float ex = MathF.Asin(sinX) * deg;
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y)) * deg;
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z)) * deg;
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>
        /// This normalizes a linear blend, so the rotation speed is not constant across t. Unity's
        /// Slerp interpolates along the arc at a constant angular rate.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            var q = new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
            float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        private static float Wrap(float angle) => angle < 0f ? angle + 360f : angle;

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }
        private static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Immediate-mode GUI: what is drawn in a frame is kept for the game window to show.</summary>
    public static class GUI
    {
        internal static readonly List<string> Drawn = new List<string>();
        public static void Label(Rect position, string text) => Drawn.Add(text ?? "");
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any found camera is returned here, with no check of its tag or enabled state. Unity
        /// returns the first enabled camera tagged "MainCamera".
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The game's data folder: beside the executable.</summary>
        public static string dataPath => System.IO.Path.Combine(System.AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath => System.IO.Path.Combine(System.AppContext.BaseDirectory, "Saves");
    }

    /// <summary>The engine's random numbers: one sequence, set by InitState, so one seed gives one layout on every peer.</summary>
    public static class Random
    {
        private static uint _state = (uint)System.Environment.TickCount | 1u;

        public static void InitState(int seed) => _state = (uint)seed == 0 ? 0x9E3779B9u : (uint)seed;

        private static uint Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        /// <summary>In [0, 1].</summary>
        public static float value => (Next() >> 8) / (float)(1 << 24);

        /// <summary>In [min, max).</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive)));

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public static class Resources
    {
        /// <summary>Every object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.Engine.Find<T>(includeInactive: true).ToArray();
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1e-45f * 8f);
        /// <summary>The shortest signed difference between two angles, in degrees.</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;
            return delta;
        }
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal readonly int Handle;
        private readonly string _name;
        internal Scene(int handle, string name) { Handle = handle; _name = name; }
        public string name => _name ?? "";
        public int handle => Handle;
        public bool isLoaded => Handle != 0 && SceneManager.IsLoaded(this);
        /// <summary>False for prefabs, which belong to no scene.</summary>
        public bool IsValid() => Handle != 0;
    }

    public static class SceneManager
    {
        private static int _nextHandle = 1;
        private static Scene _active;
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");
        internal static bool IsLoaded(Scene scene) => scene.Handle == _active.Handle || scene.Handle == DontDestroyOnLoadScene.Handle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>Unloads the active scene's objects, then builds the named scene in code.</summary>
        public static void LoadScene(string sceneName)
        {
            // Loading is synchronous here: the old objects are gone, the new scene is built and
            // sceneLoaded fires before this returns. Unity completes LoadScene in the next frame.
            foreach (var go in StandIn.Engine.GameObjects.Where(g => g.scene.IsValid() && g.scene.Handle == _active.Handle && g.transform.parent == null).ToArray())
                Object.Destroy(go);
            _active = new Scene(_nextHandle++, sceneName);
            StandIn.Engine.BuildScene(sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }

    public enum LoadSceneMode { Single, Additive }
}

namespace StandIn
{
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>The stand-in's frame loop and object registry; the game executable drives it.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        internal static readonly List<(MonoBehaviour Owner, Il2CppSystem.Collections.IEnumerator Routine)> Coroutines = new();
        private static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RegisterScene(string name, Action build) => SceneBuilders[name] = build;
        internal static void BuildScene(string name)
        {
            if (SceneBuilders.TryGetValue(name, out var build)) build();
        }

        /// <summary>Objects of loaded scenes (and, with includeInactive, inactive ones and prefabs).</summary>
        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            if (includeInactive)
                foreach (var asset in Assets.OfType<T>().ToArray())
                    if (!asset.Destroyed) yield return asset;
            foreach (var go in GameObjects.ToArray())
            {
                if (!includeInactive && (!go.activeInHierarchy || !go.scene.isLoaded)) continue;
                if (go is T found) yield return found;
                foreach (var component in go.Components.OfType<T>()) yield return component;
            }
        }

        /// <summary>Advances the clocks, then runs Awake, Start, FixedUpdate and Update on active behaviours.</summary>
        public static void Update(float unscaledDelta)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = unscaledDelta;
            Time.unscaledTime += unscaledDelta;
            Time.deltaTime = unscaledDelta * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (var behaviour in ActiveBehaviours())
            {
                if (!behaviour.Awoken) { behaviour.Awoken = true; Send(behaviour, "Awake"); }
            }
            foreach (var behaviour in ActiveBehaviours())
            {
                if (!behaviour.Started) { behaviour.Started = true; Send(behaviour, "Start"); }
            }
            // FixedUpdate runs once per rendered frame here. Unity runs it on the fixed timestep,
            // which can mean zero or several calls per frame.
            foreach (var behaviour in ActiveBehaviours()) Send(behaviour, "FixedUpdate");
            foreach (var behaviour in ActiveBehaviours()) Send(behaviour, "Update");
            foreach (var system in Find<ParticleSystem>(includeInactive: false).ToArray()) system.Step(Time.deltaTime);
            foreach (var coroutine in Coroutines.ToArray())
            {
                bool running = coroutine.Owner != null && coroutine.Routine.MoveNext();
                if (!running) Coroutines.Remove(coroutine);
            }
        }

        public static void LateUpdate()
        {
            foreach (var behaviour in ActiveBehaviours()) Send(behaviour, "LateUpdate");
        }

        /// <summary>Clears the GUI for the mod's OnGUI; GuiText reads what it drew.</summary>
        public static void BeginGui() => GUI.Drawn.Clear();
        public static string GuiText => string.Join(" | ", GUI.Drawn);

        private static MonoBehaviour[] ActiveBehaviours() =>
            Find<MonoBehaviour>(includeInactive: false).Where(b => b.enabled && !b.Destroyed).ToArray();

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            if (behaviour.Destroyed) return;
            var key = (behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Engine] {behaviour.GetType().Name}.{message} threw: {e.InnerException}"); }
        }
    }
}
