// Stand-in for Unity (not Unity): plain objects, components and a log, enough for the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>host: whether Destroy was called on this object.</summary>
        public bool IsDestroyed { get; private set; }

        /// <summary>A copy of a GameObject with copies of its components and children, placed under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go)
            {
                GameObject copy = go.Copy();
                copy.transform.parent = parent;
                return (T)(Object)copy;
            }
            // Any Object other than a GameObject throws here, unlike Unity, which also clones
            // components and other assets.
            throw new NotSupportedException("the stand-in instantiates GameObjects only");
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction here is immediate and only flags the object and calls OnDestroy on its
            // own components, while Unity destroys at the end of the frame, takes the children
            // too, and makes a destroyed object compare equal to null.
            obj.IsDestroyed = true;
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                foreach (Component c in go.Components.ToList()) c.OnDestroy();
            }
            else if (obj is Component component) component.OnDestroy();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>host: adds a component, which wakes up as in Unity.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            // Awake runs even when the GameObject is inactive, unlike Unity, which waits until the
            // object is activated.
            component.Awake();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = Components.OfType<T>().FirstOrDefault();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { hideFlags = hideFlags, activeSelf = activeSelf };
            foreach (Component c in Components.Where(c => !(c is Transform)))
            {
                Component clone = c.Clone();
                copy.Attach(clone);
                clone.Awake();
            }
            foreach (Transform child in transform.children) child.gameObject.Copy().transform.parent = copy.transform;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        protected internal virtual void Awake() { }
        protected internal virtual void OnDestroy() { }

        internal Component Clone() => (Component)MemberwiseClone();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf && !includeInactive) continue;
                if (t.gameObject.TryGetComponent(out T found)) return found;
            }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public IReadOnlyList<Transform> children => _children;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component { }

    public enum SystemLanguage { English, German, French, Spanish, Dutch, Unknown }

    public static class Application
    {
        /// <summary>host: the game's data folder and install data folder.</summary>
        public static string persistentDataPath { get; set; }
        public static string dataPath { get; set; }
        /// <summary>
        /// A fixed string, where Unity returns the engine's version.
        /// </summary>
        public static string unityVersion => "stand-in";

        public static SystemLanguage systemLanguage =>
            Enum.TryParse(CultureInfo.CurrentUICulture.Parent.EnglishName, out SystemLanguage language) ? language : SystemLanguage.Unknown;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogError(object message) => Write(message);

        /// <summary>The line to the console and to Player.log, as Unity's player log.</summary>
        private static void Write(object message)
        {
            Console.WriteLine(message);
            if (string.IsNullOrEmpty(Application.persistentDataPath)) return;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.AppendAllText(Path.Combine(Application.persistentDataPath, "Player.log"), message + "\n");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.UI
{
    /// <summary>A button: a click runs what the options control wired to it.</summary>
    public class Button : MonoBehaviour
    {
        /// <summary>host: what a click runs.</summary>
        public Action onClick;

        /// <summary>host: the player clicks the button.</summary>
        public void Click() => onClick?.Invoke();
    }
}
