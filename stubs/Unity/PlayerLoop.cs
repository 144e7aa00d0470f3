// Stand-in for the Unity engine's player loop and scene loading (UnityEngine.Application,
// UnityEngine.SceneManagement): the host registers a builder for each scene and runs frames.
// It is not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour) => s_Behaviours.Add(behaviour);

        /// <summary>
        /// One frame: a scene asked for is loaded (the old one destroyed, then Awake on every new
        /// component), Start before a component's first frame, Update, then the coroutines.
        /// </summary>
        public static void RunFrame()
        {
            Time.Tick();

            if (SceneManagement.SceneManager.s_Requested is string scene)
            {
                SceneManagement.SceneManager.s_Requested = null;
                Unload();
                SceneManagement.SceneManager.Builders[scene]();
                Call("Awake");
            }

            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Started && behaviour.enabled)
                {
                    behaviour.m_Started = true;
                    Call(behaviour, "Start");
                }
            }

            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.enabled)
                {
                    Call(behaviour, "Update");
                }
            }

            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                behaviour.StepCoroutines();
            }
        }

        public static void Quit()
        {
            Call("OnApplicationQuit");
            Unload();
        }

        private static void Unload()
        {
            Call("OnDestroy");
            s_Behaviours.Clear();
        }

        private static void Call(string method)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                Call(behaviour, method);
            }
        }

        // An IEnumerator that the method returns (an IEnumerator Start) runs as a coroutine.
        private static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (info?.Invoke(behaviour, null) is IEnumerator routine)
            {
                behaviour.StartCoroutine(routine);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The host's part: a builder for each scene, as the scene file would hold it.
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        internal static string s_Requested;

        // As in the engine, the scene is loaded at the start of the next frame.
        public static void LoadScene(string sceneName) => s_Requested = sceneName;
    }
}
