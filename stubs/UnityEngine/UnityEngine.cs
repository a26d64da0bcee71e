// Stand-in for the Unity engine, which can't be had here: only what src/, the example and the tests call,
// plus EngineLoop.PlayFrame, the stand-in's own call that plays one frame as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object obj)
        {
            return (object) obj != null;
        }

        // The stand-in loads no scenes, so every object outlives them already.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            EngineLoop.components.Add(component);
            return component;
        }

        // Calls the method on every component that has one, private ones too, as the engine delivers its messages.
        public void SendMessage(string methodName, object value = null)
        {
            foreach (var component in m_components.ToArray())
            {
                var method = component.GetType().GetMethod(methodName, EngineLoop.AnyInstance);
                if (method != null)
                {
                    method.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { value });
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine to its first yield at once; EngineLoop.PlayFrame steps it from then on.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutine.Step();
            if (!coroutine.done)
            {
                EngineLoop.coroutines.Add(coroutine);
            }

            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator m_routine;
        private Coroutine m_waitFor;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            m_routine = routine;
        }

        // A yielded Coroutine is waited for until it ends; anything else waits one frame.
        internal void Step()
        {
            if (m_waitFor != null && !m_waitFor.done)
            {
                return;
            }

            done = !m_routine.MoveNext();
            m_waitFor = done ? null : m_routine.Current as Coroutine;
        }
    }

    // Stand-in only: the engine's frame loop, which the host part calls once a frame.
    public static class EngineLoop
    {
        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Update() on each live component that has one, then one step of each running coroutine.
        public static void PlayFrame()
        {
            foreach (var component in components.ToArray())
            {
                var update = component.GetType().GetMethod("Update", AnyInstance, null, Type.EmptyTypes, null);
                if (update != null)
                {
                    update.Invoke(component, null);
                }
            }

            foreach (var coroutine in coroutines.ToArray())
            {
                coroutine.Step();
            }

            coroutines.RemoveAll(c => c.done);
        }
    }

    public class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void Log(object message, Object context)
        {
            Log(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine(exception);
        }
    }

    public static class Application
    {
        public static bool isEditor
        {
            get { return false; }
        }

        // The engine reads it from the device; the host part of the stand-in may set it.
        public static NetworkReachability internetReachability { get; set; } =
            NetworkReachability.ReachableViaLocalAreaNetwork;
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float) clock.Elapsed.TotalSeconds; }
        }
    }
}
