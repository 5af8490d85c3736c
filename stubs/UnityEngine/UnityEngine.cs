// STAND-IN for the Unity engine, which can't be had here: only the members that the game's scripts
// call, and the host's loop of a Unity player (Awake/Start, coroutines once a frame, OnPreRender and
// OnPostRender around each frame's render). Nothing is drawn: there is no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public class Component {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component {
            return gameObject.GetComponent<T>();
        }
    }

    public class Light : Component {
    }

    public class MonoBehaviour : Component {
        internal bool m_bStarted = false;
        internal List<Host.Coroutine> m_coroutines = new List<Host.Coroutine>();

        /// <summary>
        /// As in Unity, the routine runs at once up to its first yield, then once a frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) {
            var coroutine = new Host.Coroutine(routine);
            if (coroutine.Step()) {
                m_coroutines.Add(coroutine);
            }
        }
    }

    public class GameObject {
        public string name;
        protected List<Component> m_components = new List<Component>();
        internal IEnumerable<Component> Components { get { return m_components; } }

        public GameObject(string name) {
            this.name = name;
            Host.ms_scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            Host.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component {
            foreach (Component component in m_components) {
                if (component is T) {
                    return (T)component;
                }
            }
            return null;
        }

        public static GameObject Find(string name) {
            return Host.ms_scene.Find(gameObject => gameObject.name == name);
        }
    }

    public struct Color {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color Lerp(Color from, Color to, float t) {
            t = Math.Max(0f, Math.Min(1f, t));
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                             from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public static class RenderSettings {
        public static Color ambientLight;
    }

    public static class Time {
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }
    }

    public class WaitForSeconds {
        internal float m_fSeconds;

        public WaitForSeconds(float seconds) {
            m_fSeconds = seconds;
        }
    }

    /// <summary>
    /// The player's part: the loaded scene and its frame loop.
    /// </summary>
    public static class Host {
        internal static List<GameObject> ms_scene = new List<GameObject>();
        static Stopwatch ms_levelClock = Stopwatch.StartNew();

        internal class Coroutine {
            IEnumerator m_routine;
            float m_fResumeTime;

            public Coroutine(IEnumerator routine) {
                m_routine = routine;
            }

            /// <summary>
            /// Runs to the next yield unless a WaitForSeconds still holds it; false once it ended or threw.
            /// </summary>
            public bool Step() {
                if (Time.timeSinceLevelLoad < m_fResumeTime) {
                    return true;
                }
                try {
                    if (!m_routine.MoveNext()) {
                        return false;
                    }
                }
                catch (Exception e) {
                    Debug.Log(e);
                    return false;
                }
                var wait = m_routine.Current as WaitForSeconds;
                m_fResumeTime = (wait != null) ? Time.timeSinceLevelLoad + wait.m_fSeconds : 0f;
                return true;
            }
        }

        /// <summary>
        /// Drops the scene that is loaded, as loading a new level does, and restarts the level's clock.
        /// </summary>
        public static void NewScene() {
            ms_scene.Clear();
            ms_levelClock = Stopwatch.StartNew();
            Time.timeSinceLevelLoad = 0f;
        }

        /// <summary>
        /// Calls a component's message method by name, public or not, as Unity does; an exception is logged.
        /// </summary>
        internal static void Call(Component component, string strMethod) {
            MethodInfo method = component.GetType().GetMethod(strMethod, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try {
                if (method != null) {
                    method.Invoke(component, null);
                }
            }
            catch (TargetInvocationException e) {
                Debug.Log(e.InnerException);
            }
        }

        static List<Component> AllComponents() {
            var result = new List<Component>();
            foreach (GameObject gameObject in ms_scene.ToArray()) {
                result.AddRange(gameObject.Components);
            }
            return result;
        }

        public static void Frame() {
            Time.timeSinceLevelLoad = (float)ms_levelClock.Elapsed.TotalSeconds;
            List<Component> components = AllComponents();
            List<Component> behaviours = components.FindAll(c => c is MonoBehaviour);
            foreach (MonoBehaviour behaviour in behaviours) {
                if (!behaviour.m_bStarted) {
                    behaviour.m_bStarted = true;
                    Call(behaviour, "Start");
                }
            }
            foreach (MonoBehaviour behaviour in behaviours) {
                foreach (Coroutine coroutine in behaviour.m_coroutines.ToArray()) {
                    if (!coroutine.Step()) {
                        behaviour.m_coroutines.Remove(coroutine);
                    }
                }
            }
            foreach (Component component in components) {
                Call(component, "OnPreRender");
            }
            foreach (Component component in components) {
                Call(component, "OnPostRender");
            }
        }

        /// <summary>
        /// Runs the frame loop for the given time, at about a hundred frames a second.
        /// </summary>
        public static void Run(float fSeconds) {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < fSeconds) {
                Frame();
                Thread.Sleep(10);
            }
        }
    }
}
