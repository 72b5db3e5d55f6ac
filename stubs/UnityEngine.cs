// Stand-in for Unity's objects, components, time and screen: plain objects with no engine
// behind them. A component's Awake runs when it is added and its OnDestroy when its object is
// destroyed; SendMessage calls a named method on each component, as Unity's loop does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>
    /// Unlike Unity's Object, == is not overloaded here, so a destroyed object does not compare
    /// equal to null, and a check such as pin.m_uiElement != null still sees it after Destroy.
    /// </summary>
    public class Object
    {
        // Every object not yet destroyed, which Resources.FindObjectsOfTypeAll searches.
        internal static readonly List<Object> live = new List<Object>();

        public Object()
        {
            live.Add(this);
        }

        public string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        // Copies the object and its components; the stand-in's prefabs have no children.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy's components get no Awake call here, while Unity's Instantiate calls Awake
            // on the components of an active clone.
            GameObject copy = original.Copy();
            copy.transform.parent = parent;
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here: children first, then OnDestroy on the object's own
        /// components. Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                {
                    Destroy(child.gameObject);
                }

                gameObject.SendMessage("OnDestroy");
                gameObject.transform.parent = null;
                live.RemoveAll(o => o == gameObject || (o is Component c && c.gameObject == gameObject));
            }
            else
            {
                live.Remove(obj);
            }
        }

        internal Object Clone()
        {
            Object copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable, and runs Awake on
        /// components that have not yet had it.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Awake runs at once here, even on an inactive object; Unity waits until the object is
        /// first active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if ((includeInactive || activeInHierarchy) && GetComponent<T>() is T own)
            {
                return own;
            }

            return transform.children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// A method name that no component has is passed over without a word here; Unity's
        /// SendMessage reports a missing receiver as an error by default.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToList())
            {
                component.Call(methodName);
            }
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name + "(Clone)") { active = active };
            live.Remove(copy.transform);
            copy.components.Clear();
            foreach (Component component in components)
            {
                copy.Attach((Component)component.Clone());
            }

            copy.transform = copy.GetComponent<Transform>();
            copy.transform.children = new List<Transform>();
            copy.transform.parent = null;
            return copy;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // Calls the method declared by this component's class or the nearest base that has it.
        internal void Call(string methodName)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }

                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }

                return;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform up;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// Set and read on its own here; in Unity a child's world position follows its parent's,
        /// but here moving a parent leaves its children where they were.
        /// </summary>
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => up;
            set
            {
                up?.children.Remove(this);
                up = value;
                up?.children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }

        /// <summary>
        /// Worked out from sizeDelta and pivot alone, which matches Unity only when anchorMin and
        /// anchorMax are the same point; for example, a sizeDelta of 1920 by 1080 with the default
        /// pivot gives the rect (-960, -540, 1920, 1080).
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;
        private readonly int width;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        // There is no graphics card to upload the pixels to.
        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Font : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.live.OfType<T>().ToArray();
        }
    }

    // Set by the host for each frame.
    public static class Time
    {
        public static float time { get; set; }

        public static float unscaledTime { get; set; }

        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
