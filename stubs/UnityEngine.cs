// Stand-in for the Unity engine: only the members that the plug-in and the example call. Objects
// are kept in one list; a component counts as live while its GameObject is active, so prefabs
// (inactive) are not found. The screen is 1920 x 1080 and each GUI.Label prints one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> objects = new List<Object>();
        public string name;

        public Object()
        {
            objects.Add(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return objects.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeSelf).ToArray();
        }

        internal static T[] FindAll<T>() where T : Object
        {
            return objects.OfType<T>().ToArray();
        }

        /// <summary>
        /// Only a null reference converts to false here; in Unity a destroyed object converts to
        /// false too.
        /// </summary>
        public static implicit operator bool(Object o)
        {
            return o != null;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// Adds the component and runs its Awake at once, or when the object becomes active.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (activeSelf) Wake(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            var waking = value && !activeSelf;
            activeSelf = value;
            if (waking) components.ForEach(Wake);
        }

        private static void Wake(Component component)
        {
            // Awake runs each time the object turns active from inactive, while Unity calls Awake
            // once per component.
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 localPosition;
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll<T>();
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b)
        {
            return MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
    }

    public record struct Vector2(float x, float y);

    public record struct Rect(Vector2 position, Vector2 size);

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum TextAnchor
    {
        MiddleLeft
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class LayerMask
    {
        private static readonly string[] layers = { "Default", "piece", "ghost" };

        public static int NameToLayer(string layerName)
        {
            // Only these three layer names exist here, where Unity takes them from the project's
            // layer settings.
            return Array.IndexOf(layers, layerName);
        }
    }

    public static class Input
    {
        /// Keys pressed this step; the host fills and clears it.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return keysDown.Contains(key);
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public bool richText;
        public int fontSize;
        public TextAnchor alignment;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Console.WriteLine($"label at ({position.position.x:0.##}, {position.position.y:0.##}) {style.normal.textColor} size {style.fontSize}: {text}");
        }
    }
}
