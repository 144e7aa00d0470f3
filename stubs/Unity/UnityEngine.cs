// Stand-in for the Unity engine (namespace UnityEngine): a plain replacement with only the members
// this app's scripts call, so that they run as a console program. It is not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class SerializeField : Attribute { }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class SpaceAttribute : Attribute { }

    public class GameObject
    {
        public string name;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) => this.name = name;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T { gameObject = this };
            Application.Add(component);
            return component;
        }
    }

    // Awake, Start, Update, OnApplicationQuit and OnDestroy are called by name by the frame loop.
    public class MonoBehaviour
    {
        private readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal bool m_Started;

        public GameObject gameObject { get; internal set; }
        public bool enabled { get; set; } = true;

        // Runs the routine at once up to its first yield, then a step every frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            m_Coroutines.Add(coroutine);
            StepCoroutine(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.m_Stopped = true;
            m_Coroutines.Remove(coroutine);
        }

        public void StopAllCoroutines() => m_Coroutines.ToList().ForEach(StopCoroutine);

        internal void StepCoroutines() => m_Coroutines.ToList().ForEach(StepCoroutine);

        private void StepCoroutine(Coroutine coroutine)
        {
            if (!coroutine.Step())
            {
                m_Coroutines.Remove(coroutine);
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> m_Routines = new Stack<IEnumerator>();
        internal bool m_Stopped;

        internal Coroutine(IEnumerator routine) => m_Routines.Push(routine);

        // Advances until the routine waits; a yielded IEnumerator runs nested. False once ended.
        internal bool Step()
        {
            while (!m_Stopped && m_Routines.Count > 0)
            {
                IEnumerator top = m_Routines.Peek();
                if (!top.MoveNext())
                {
                    m_Routines.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    m_Routines.Push(nested);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    // Game time, which advances by Time.deltaTime each frame.
    public sealed class WaitForSeconds : CustomYieldInstruction
    {
        private readonly float m_End;
        /// <summary>
        /// The end time is fixed when the instance is made, so one instance yielded twice waits
        /// only the first time; Unity starts the wait each time it is yielded.
        /// </summary>
        public WaitForSeconds(float seconds) => m_End = Time.time + seconds;
        public override bool keepWaiting => Time.time < m_End;
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_End;
        public WaitForSecondsRealtime(float seconds) => m_End = Time.realtimeSinceStartup + seconds;
        public override bool keepWaiting => Time.realtimeSinceStartup < m_End;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) => m_Predicate = predicate;
        public override bool keepWaiting => !m_Predicate();
    }

    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static float s_LastFrame;

        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        internal static void Tick()
        {
            float now = realtimeSinceStartup;
            // deltaTime is the raw wall-clock gap since the last frame; Unity scales it by
            // Time.timeScale and caps it at Time.maximumDeltaTime.
            deltaTime = now - s_LastFrame;
            s_LastFrame = now;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public class Sprite
    {
        public string name;
    }

    public class AudioClip
    {
        public string name;
    }

    // There is no sound device: a played clip is printed.
    public class AudioSource : MonoBehaviour
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[AudioSource] PlayOneShot {clip.name}");
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }

        /// <summary>
        /// Width and height read 0 until this is called, change at once and ignore fullscreen; in
        /// Unity they report the window size and a change takes effect after the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) => (Screen.width, Screen.height) = (width, height);
    }

    // Kept as key=value lines in a file beside the program.
    public static class PlayerPrefs
    {
        private static readonly string s_Path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, int> s_Values;

        private static Dictionary<string, int> Values => s_Values ??= File.Exists(s_Path)
            ? File.ReadAllLines(s_Path).Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int value) ? value : defaultValue;

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
            // Every SetInt rewrites the file; Unity keeps changes in memory until PlayerPrefs.Save
            // or quit.
            File.WriteAllLines(s_Path, Values.Select(pair => $"{pair.Key}={pair.Value}"));
        }
    }
}
