// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, ScriptableObject, TextAsset, Texture2D): a scene in memory that the host drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        readonly int m_id = Interlocked.Increment(ref s_nextId);
        internal bool m_destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => m_id;

        public static void Destroy(Object obj)
        {
            // A component passed here queues its whole GameObject, where Unity removes only that
            // component; other objects are ignored.
            if (obj is GameObject go)
                Scene.pendingDestroy.Add(go);
            else if (obj is Component c)
                Scene.pendingDestroy.Add(c.gameObject);
        }

        /// <summary>
        /// Empty here, where Unity moves the object to a scene that outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => m_id;

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Scene.behaviours.Add(behaviour);
                behaviour.SendMessage("Awake");
                behaviour.SendMessage("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>Calls the named message method, the most derived one, as Unity's player loop does.</summary>
        internal void SendMessage(string methodName)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError($"{e.InnerException.GetType().Name}: {e.InnerException.Message} ({GetType().Name}.{methodName})");
                }
                return;
            }
        }
    }

    public class Transform : Component
    {
        Vector3 m_position;

        public Vector3 position
        {
            get { UnityThread.Check("get_position"); return m_position; }
            set { UnityThread.Check("set_position"); m_position = value; }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; } = "";
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    /// <summary>The stand-in's single scene: every live behaviour, and what Destroy removes at the end of a frame.</summary>
    internal static class Scene
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> pendingDestroy = new List<GameObject>();

        internal static void Reset()
        {
            behaviours.Clear();
            pendingDestroy.Clear();
        }

        internal static void DestroyPending()
        {
            foreach (GameObject go in pendingDestroy.Distinct().ToList())
                DestroyNow(go);
            pendingDestroy.Clear();
        }

        internal static void DestroyNow(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>())
                behaviour.SendMessage("OnDisable");
            foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>())
            {
                behaviour.SendMessage("OnDestroy");
                behaviours.Remove(behaviour);
            }
            foreach (Component component in go.components)
                component.m_destroyed = true;
            go.m_destroyed = true;
        }
    }

    /// <summary>Unity's rule that its API belongs to the thread that runs the player loop.</summary>
    internal static class UnityThread
    {
        internal static Thread main;

        internal static void Check(string member)
        {
            if (main != null && Thread.CurrentThread != main)
                throw new UnityException($"{member} can only be called from the main thread.");
        }
    }
}
