// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): objects that can be destroyed and then compare equal to null,
// GameObjects holding components in a parent/child hierarchy, and the messages that the frame
// loop (EngineLoop) sends to MonoBehaviours.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }

        /// <summary>A destroyed object is false, as the engine's objects are.</summary>
        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a, aliveB = b;
            return aliveA || aliveB ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, with OnDestroy sent before Destroy returns;
            // Unity's Object.Destroy waits until the end of the current frame.
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => m_destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the components.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and sends it Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            // Awake is sent even when the object is inactive and no OnEnable follows; Unity holds
            // Awake until the object is active and then sends OnEnable.
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
                if (component is T found && component) return found;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !_active) return;
            foreach (Component component in m_components)
                if (component is T item && component) found.Add(item);
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>Destroys the children first, then sends OnDestroy to each component.</summary>
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in m_components.ToArray()) component.DestroyNow();
            transform.SetParent(null, false);
            m_destroyed = true;
            EngineLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Unity sends OnDisable to an enabled, active behaviour before OnDestroy; this stub
            // sends OnDestroy alone.
            if (this is MonoBehaviour) EngineLoop.Send(this, "OnDestroy");
            m_destroyed = true;
            gameObject?.m_components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 _localPosition;

        public Transform parent => m_parent;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 position
        {
            // Only translation is composed: the parent's rotation and scale are ignored, unlike
            // Unity.
            get => m_parent != null ? m_parent.position + _localPosition : _localPosition;
            set => _localPosition = m_parent != null ? value - m_parent.position : value;
        }

        /// <summary>With worldPositionStays the world position is kept, otherwise the local one.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = worldPositionStays ? position : default;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
