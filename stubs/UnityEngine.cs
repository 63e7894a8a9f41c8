// Stand-in for the Unity engine: the objects, components, asset bundle and Addressables that the plug-in
// and its host call. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // A missing object is false, as `if (!obj)` expects.
        public static implicit operator bool(Object obj) => obj is not null;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = [];

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // This object's components, then each child's in turn, in hierarchy order.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            [.. components.OfType<T>(), .. transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))];
    }

    public class Renderer : Component
    {
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class ScriptableObject : Object
    {
        // Runs the new object's Awake, as the engine does.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    // Reads a placeholder bundle: a text file listing its asset paths, each of which loads as one blank asset.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();

            foreach (string path in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bundle.assets[path] = null;
            }

            return bundle;
        }

        public T LoadAsset<T>(string path) where T : Object, new()
        {
            path = path.Replace('\\', '/');
            return assets.TryGetValue(path, out Object asset) ? (T)(assets[path] = asset ?? new T()) : null;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's content by address, put there by the host.
        public static readonly Dictionary<string, Object> content = [];

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object => new((T)content[key]);
    }

    public readonly struct AsyncOperationHandle<T>(T result)
    {
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
