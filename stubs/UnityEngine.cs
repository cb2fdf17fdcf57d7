/*
 * Stand-in for the engine's API (namespace UnityEngine): game objects and their components, the
 * clock, and the engine's frame step that the host drives. Objects kept by DontDestroyOnLoad are the
 * live ones; the stand-in has no scenes.
 */
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> Kept = new List<GameObject>();

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject gameObject && !Kept.Contains(gameObject)) Kept.Add(gameObject);
        }
    }

    public class GameObject : Object
    {
        public readonly string name;
        internal readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Components.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool Started;

        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup;
        public static float unscaledDeltaTime;

        /// <summary>
        /// One engine frame of the given duration in seconds: the clock advances by it, then each
        /// live component gets Start once before its first Update, and Update.
        /// </summary>
        public static void Frame(float seconds)
        {
            unscaledDeltaTime = seconds;
            realtimeSinceStartup += seconds;
            foreach (var gameObject in Object.Kept.ToArray())
            {
                foreach (var component in gameObject.Components.ToArray())
                {
                    if (!component.Started)
                    {
                        component.Started = true;
                        component.Call("Start");
                    }
                    component.Call("Update");
                }
            }
        }
    }
}
