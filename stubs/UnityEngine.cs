// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): objects, components that run
// their Awake when added, and a transform hierarchy. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        /// <summary>
        /// Only a null check here; Unity's operator also returns false for an object that has been
        /// destroyed.
        /// </summary>
        public static implicit operator bool(Object target) { return target != null; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// A RectTransform among the types takes the place of the plain Transform.
        /// </summary>
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)AddComponent(Array.IndexOf(types, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() where T : Component { return (T)components.Find(component => component is T); }
        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Quaternion localRotation;
        public Vector3 localScale;

        /// <summary>
        /// worldPositionStays is ignored and only the parent link changes; in Unity, true adjusts
        /// the local position, rotation and scale so the world pose stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent) parent.children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child by its exact name; Unity's Transform.Find also takes a path
        /// with slashes through deeper children.
        /// </summary>
        public Transform Find(string name) { return children.Find(child => child.name == name); }
        public int GetSiblingIndex() { return parent ? parent.children.IndexOf(this) : 0; }
        public void SetSiblingIndex(int index) { parent.children.Remove(this); parent.children.Insert(index, this); }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta;
        public Vector3 anchoredPosition3D;
    }

    public class Sprite : Object { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2 { public float x, y; }
    public struct Vector3 { public float x, y, z; }
    public struct Quaternion { public float x, y, z, w; }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color;
        public bool preserveAspect;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }
}
