// Stand-in for the engine's frame loop, Time, Input and KeyCode. Frame(dt) advances the clock and
// sends Update, then LateUpdate, to every enabled MonoBehaviour on an active GameObject, then
// rebuilds the meshes of changed UI graphics. Quit() sends OnApplicationQuit and then destroys
// every object, which sends OnDestroy. Time only moves when a frame is run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every GameObject that has not been destroyed, in creation order.</summary>
        public static IReadOnlyList<GameObject> Objects => s_objects;

        internal static void Register(GameObject obj) => s_objects.Add(obj);
        internal static void Unregister(GameObject obj) => s_objects.Remove(obj);

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            MonoBehaviour[] behaviours = Behaviours();
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour && behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
            UI.Graphic.RebuildDirty();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour) Send(behaviour, "OnApplicationQuit");
            Reset();
        }

        /// <summary>Destroys every object (each gets OnDestroy) and sets the clock and keys back.</summary>
        public static void Reset()
        {
            foreach (GameObject obj in s_objects.ToArray())
                if (obj && obj.transform.parent == null) Object.Destroy(obj);
            foreach (GameObject obj in s_objects.ToArray()) Object.Destroy(obj);
            s_objects.Clear();
            Time.Reset();
            Input.BeginFrame();
        }

        private static MonoBehaviour[] Behaviours() =>
            s_objects.SelectMany(obj => obj.m_components).OfType<MonoBehaviour>().ToArray();

        /// <summary>Calls the named message method, of any visibility, if the component has one.</summary>
        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException error)
            {
                System.Console.Error.WriteLine($"{message} of {type.Name}: {error.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime => unscaledDeltaTime;

        internal static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
        }

        internal static void Reset() => unscaledTime = unscaledDeltaTime = 0;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>True only in the frame after the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Stand-in's own: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) { lock (s_pending) s_pending.Add(key); }

        internal static void BeginFrame()
        {
            lock (s_pending)
            {
                s_down = new HashSet<KeyCode>(s_pending);
                s_pending.Clear();
            }
        }
    }

    public enum KeyCode
    {
        None = 0,
        F10 = 291
    }
}
