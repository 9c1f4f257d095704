// Stand-in for the game engine's object model (UnityEngine): objects, game objects, components,
// transforms, time, random numbers, layers and physics queries. It is not an engine: it keeps what is
// set on it and runs Awake, OnDestroy and messages that the host sends.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private readonly int instanceId = ++s_nextInstanceId;
        private bool destroyed;

        public string name { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Destroys at once rather than at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.destroyed = true;
                obj.OnDestroyed();
            }
        }

        private protected virtual void OnDestroyed()
        {
        }

        /// <summary>
        /// A destroyed object compares equal to null, as in the engine.
        /// </summary>
        public static bool operator ==(Object first, Object second)
        {
            return IsNull(first) ? IsNull(second) : ReferenceEquals(first, second);
        }

        public static bool operator !=(Object first, Object second)
        {
            return !(first == second);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        private static bool IsNull(Object obj)
        {
            return obj is null || obj.destroyed;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Awake runs at once on an active object, and on an inactive one when it is activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeSelf)
            {
                (component as MonoBehaviour)?.Awaken();
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public void SetActive(bool value)
        {
            bool activated = value && !activeSelf;
            activeSelf = value;
            foreach (Component component in activated ? components.ToArray() : Array.Empty<Component>())
            {
                (component as MonoBehaviour)?.Awaken();
            }
        }

        /// <summary>
        /// Calls the named method, public or not, on each MonoBehaviour of the object; the host uses
        /// it to drive Update.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray())
            {
                (component as MonoBehaviour)?.Call(methodName);
            }
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        private protected override void OnDestroyed()
        {
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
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

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        private protected override void OnDestroyed()
        {
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool awake;

        public void CancelInvoke()
        {
            // Nothing is scheduled in this stand-in, so there is nothing to cancel.
        }

        internal void Awaken()
        {
            if (!awake)
            {
                awake = true;
                Call("Awake");
            }
        }

        internal void Call(string methodName)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        private protected override void OnDestroyed()
        {
            Call("OnDestroy");
            base.OnDestroyed();
        }
    }

    /// <summary>
    /// Keeps its own world position, rotation and scale; a parent does not move its children.
    /// </summary>
    public class Transform : Component
    {
        private readonly List<Transform> children = new();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(localScale, point);
        }

        public void SetAsFirstSibling()
        {
            parent?.children.Remove(this);
            parent?.children.Insert(0, this);
        }

        private protected override void OnDestroyed()
        {
            SetParent(null, false);
            base.OnDestroyed();
        }
    }

    /// <summary>
    /// The rect follows sizeDelta and pivot, as it does when both anchors are at one point.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    /// <summary>
    /// Set by the host as its frames advance.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }

        public static float unscaledTime { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random Generator = new();

        /// <summary>
        /// The upper bound is excluded.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            return Generator.Next(minInclusive, maxExclusive);
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "static_solid", "Water", "UI", "piece",
            "character", "character_net", "vehicle", "terrain"
        };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layer in layerNames)
            {
                int index = Array.IndexOf(Layers, layer);
                mask |= index >= 0 ? 1 << index : 0;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        /// <summary>
        /// The stand-in's world has no colliders, so no capsule ever overlaps one.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return false;
        }
    }
}
