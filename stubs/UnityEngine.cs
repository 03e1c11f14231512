// Stand-in for the Unity engine: objects, components and a model's tree, a placeholder asset bundle, and Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only null gives false here, while Unity's operator also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object exists) => exists is not null;

        internal static void Message(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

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
            Message(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, because nothing in this stub is ever inactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndChildren().OfType<T>().ToArray();

        IEnumerable<Component> SelfAndChildren() => components.Concat(transform.children.SelectMany(child => child.gameObject.SelfAndChildren()));

        /// <summary>
        /// A component that lacks the method is skipped silently, while Unity's SendMessage logs an
        /// error by default when no receiver has it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                Message(component, methodName);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// The transform is not removed from an earlier parent, unlike Unity, which moves it.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            Message(instance, "Awake");
            return instance;
        }
    }

    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        Stream stream;

        // As in Unity, assets are read from the stream when first loaded, so it must stay open.
        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle { stream = stream };

        public T LoadAsset<T>(string name) where T : Object
        {
            if (assets.TryGetValue(name, out var loaded)) return loaded as T;
            stream.Position = 0;
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (line.StartsWith('#')) continue;
                var typeAndName = line.Split(' ', 2);
                if (typeAndName[1] != name) continue;
                var asset = (Object)Activator.CreateInstance(typeof(Object).Assembly.GetType("UnityEngine." + typeAndName[0], true));
                asset.name = name;
                assets[name] = asset;
                return asset as T;
            }
            return null;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; } = new Texture2D();
    }

    public class Mesh : Object
    {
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

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<object, Object> loaded = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            // Any key succeeds and makes a new asset named by the key, while Addressables fails
            // for a key it doesn't know.
            if (!loaded.TryGetValue(key, out var asset))
            {
                loaded[key] = asset = new T { name = key.ToString() };
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;

        public AsyncOperationHandle(TObject result)
        {
            this.result = result;
        }

        public TObject WaitForCompletion() => result;
    }
}
