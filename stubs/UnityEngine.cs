// Stand-in for the Unity engine (UnityEngine), which cannot be had here: the members this plug-in
// calls, done plainly. Stand-in only: Application.RunFrame runs one frame, AssetBundle.Hold hands the
// engine the prefab a real bundle would hold, Mesh(names) and Material(name) make assets, and
// AudioSource.Play(samples) plays a voice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity scene graph in memory so tests run without the engine: GameObjects
    /// register in a static list, messages such as Awake and Update are found and called by
    /// reflection, and Application.RunFrame drives a frame.
    /// </summary>
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies a GameObject's hierarchy: public and [SerializeField] fields are copied,
        /// others are left as the component's constructor made them, and references into the copied
        /// hierarchy point at the copy. Awake and OnEnable then run on the copy.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only GameObjects can be copied here. A component argument throws
            // InvalidCastException at this cast, while Unity copies that component's GameObject
            // and returns the matching component of the copy.
            var copy = GameObject.CopyTree((GameObject)(Object)original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                            if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                                field.SetValue(pair.Value, Remap(field.GetValue(source), map));
            foreach (var component in map.Values.OfType<Component>().ToList()) Behaviour.Wake(component);
            return (T)(Object)copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            if (!(value is Array array)) return value;
            var clone = (Array)array.Clone();
            for (var i = 0; i < clone.Length; i++) clone.SetValue(Remap(clone.GetValue(i), map), i);
            return clone;
        }

        /// <summary>
        /// Destruction is immediate here: children, components and the object are gone before the
        /// call returns, while Unity defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToList()) Destroy(component);
                gameObject.transform.SetParent(null);
                GameObject.All.Remove(gameObject);
            }
            else if (target is Component component)
            {
                Behaviour.Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(o => !o.asset && o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        private bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity's SetActive also sends OnEnable or OnDisable to the
        /// enabled behaviours below it, and Awake on their first activation.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake and OnEnable run here even when the GameObject is inactive, while Unity delays
            // both until it is active in the hierarchy.
            Behaviour.Wake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, active = source.active };
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children) CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        [SerializeField] private bool on = true;
        internal bool started;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                // Setting false sends nothing here, while Unity sends OnDisable.
                if (value) Send(this, "OnEnable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy && !destroyed;

        internal static void Wake(Component component)
        {
            Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.on) Send(component, "OnEnable");
        }

        /// <summary>Calls a message method (Awake, Start, Update, ...) declared on the type or a base type.</summary>
        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException exception) { Console.WriteLine("Exception in " + message + " of " + target.GetType().Name + ": " + exception.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }

        /// <summary>
        /// Local position and rotation are kept here, so the world pose can move, while Unity's
        /// SetParent keeps the world position by default.
        /// </summary>
        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 up => rotation * Vector3.up;

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
                if ((node = node.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return node;
        }
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        [SerializeField] private bool on = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool enabled { get => on; set => on = value; }

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            block.Fill(blocks.TryGetValue(materialIndex, out var kept) ? kept : null);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            (blocks.TryGetValue(materialIndex, out var kept) ? kept : blocks[materialIndex] = new MaterialPropertyBlock()).Fill(block);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private float[] weights = new float[0];
        public Mesh sharedMesh;

        public float GetBlendShapeWeight(int index) => index < weights.Length ? weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= weights.Length) Array.Resize(ref weights, index + 1);
            weights[index] = value;
        }
    }

    public class Mesh : Object
    {
        private readonly string[] shapes;
        /// <summary>Stand-in only: a mesh with these blend shapes.</summary>
        public Mesh(params string[] blendShapeNames) { shapes = blendShapeNames; }
        public int blendShapeCount => shapes.Length;
        public string GetBlendShapeName(int index) => shapes[index];
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(shapes, blendShapeName);
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        /// <summary>Stand-in only: a material whose shader has the properties set on it (SetColor, SetFloat).</summary>
        public Material(string name) { this.name = name; }
        public bool HasProperty(int nameID) => properties.ContainsKey(nameID);
        public void SetColor(int nameID, Color value) => properties[nameID] = value;
        public void SetFloat(int nameID, float value) => properties[nameID] = value;
        public Color GetColor(int nameID) => properties.TryGetValue(nameID, out var value) ? (Color)value : default;
        public Texture GetTexture(int nameID) => properties.TryGetValue(nameID, out var value) ? value as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal void Fill(MaterialPropertyBlock from)
        {
            values.Clear();
            if (from != null) foreach (var pair in from.values) values[pair.Key] = pair.Value;
        }
        public void Clear() => values.Clear();
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var value) ? (float)value : 0f;
        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var value) ? (Color)value : default;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Camera : Behaviour { }
    public class Collider : Component { public Bounds bounds; }

    public class AudioSource : Behaviour
    {
        private float[] playing;
        private int position;
        public bool isPlaying => playing != null;
        /// <summary>Stand-in only: plays these samples over and over.</summary>
        public void Play(float[] samples) => playing = samples;
        public void GetOutputData(float[] samples, int channel)
        {
            // The channel argument is ignored here, and each call moves on through the looped
            // samples by samples.Length rather than with time. Unity returns the current output of
            // the given channel.
            for (var i = 0; i < samples.Length; i++) samples[i] = playing == null ? 0f : playing[position++ % playing.Length];
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, string> states = new Dictionary<int, string>();
        public int layerCount => states.Count == 0 ? 1 : states.Keys.Max() + 1;
        public void Play(string stateName, int layer) => states[layer] = stateName;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(states.TryGetValue(layerIndex, out var state) ? state : null);
    }

    public struct AnimatorStateInfo
    {
        private readonly string state;
        internal AnimatorStateInfo(string state) { this.state = state; }
        public bool IsName(string name) => state == name;
    }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, List<Object>> held = new Dictionary<string, List<Object>>();

        /// <summary>Stand-in only: the prefab that the bundle file of this name holds; it leaves the scene.</summary>
        public static void Hold(string bundleName, GameObject prefab)
        {
            foreach (var node in prefab.Tree()) node.asset = true;
            (held.TryGetValue(bundleName, out var list) ? list : held[bundleName] = new List<Object>()).Add(prefab);
        }

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object =>
            held.TryGetValue(this.name, out var list) ? list.OfType<T>().FirstOrDefault(o => o.name == name) : null;
    }

    public static class Application
    {
        /// <summary>
        /// This is a fixed true, while Unity gives false outside play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>Stand-in only: runs one frame. Time advances, keys pressed for it come down, then
        /// Start (first frame only), Update and LateUpdate run on enabled behaviours in execution order.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            InputSystem.Keyboard.current.Advance();
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in behaviours.Where(b => b.isActiveAndEnabled))
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        Behaviour.Send(behaviour, "Start");
                    }
                    Behaviour.Send(behaviour, message);
                }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
