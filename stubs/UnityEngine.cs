// Stand-in for the Unity engine, which no registry serves: named objects, GameObjects holding
// components, transforms, the asset bundle and the math that the plug-in and the example call.
// As in Unity, a component of an active GameObject in the scene gets its Awake when it is added
// or its GameObject is activated; prefabs (bundle assets, inactive objects) get none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Copies a prefab into the scene; the copies of its components are woken.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)");
            clone.SetActive(false);
            clone.transform.position = position;
            foreach (var c in original.m_components)
                clone.Attach(c.CloneTo());
            clone.SetActive(original.activeSelf);
            return clone;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component c) c.gameObject.m_components.Remove(c);
        }
    }

    public class Component : Object
    {
        private bool m_awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal Component CloneTo()
        {
            var c = (Component)MemberwiseClone();
            c.m_awoken = false;
            return c;
        }

        // Unity calls the most derived Awake, whatever its access, once in a component's life.
        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", flags, Type.EmptyTypes);
                if (awake != null) { awake.Invoke(this, null); return; }
            }
        }
    }

    public class MonoBehaviour : Component { }
    public class Animator : MonoBehaviour { }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        // Bundle assets are not in the scene, so none of their components is woken; copies are.
        internal bool m_inScene = true;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() where T : class =>
            GetComponent<T>() ?? transform.m_children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
            if (m_inScene && activeSelf) c.Wake();
            return c;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            // A woken component may add others, so the list is copied first.
            if (value && m_inScene)
                foreach (var c in m_components.ToList()) c.Wake();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;
        public Vector3 forward = Vector3.forward;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        /// <summary>A plain name finds direct children only.</summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    /// <summary>
    /// Reads the bundle placeholder: a line an asset, its path and then the component types of its
    /// prefab; lines starting with # are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<(string path, string[] types)> m_assets = new List<(string, string[])>();
        private readonly Dictionary<string, GameObject> m_loaded = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle();
            foreach (var line in File.ReadAllLines(path))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && !words[0].StartsWith("#")) bundle.m_assets.Add((words[0], words.Skip(1).ToArray()));
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => m_assets.Select(a => a.path.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!m_loaded.TryGetValue(name, out var go))
            {
                var asset = m_assets.FirstOrDefault(a => a.path.ToLowerInvariant() == name);
                if (asset.path == null) return null;
                go = new GameObject(Path.GetFileNameWithoutExtension(asset.path)) { m_inScene = false };
                var types = typeof(AssetBundle).Assembly;
                foreach (var type in asset.types)
                {
                    go.Attach((Component)Activator.CreateInstance(types.GetType(type) ?? types.GetType("UnityEngine." + type)));
                }
                m_loaded[name] = go;
            }
            return go as T;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        // Unity rounds a half to the even neighbour, as Math.Round does by default.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
