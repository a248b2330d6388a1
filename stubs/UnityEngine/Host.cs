// Stand-in for the game engine's frame loop, written for this project from what src/ calls, so that its
// components run outside their host; not the engine's code. The host's part calls Host.Step(seconds) for each
// frame and Host.Reset() to start an empty scene at time 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Host
    {
        internal static List<GameObject> s_objects = new List<GameObject>();
        internal static List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static List<Coroutine> s_invokes = new List<Coroutine>();
        internal static double s_time, s_fixedTime;
        internal static long s_frame;
        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        // Ends every object and starts an empty scene at time 0, in play mode, with a fixed random seed.
        public static void Reset()
        {
            foreach (GameObject go in s_objects)
            {
                go.m_destroyed = true;
                foreach (Component c in go.m_components) c.m_destroyed = true;
            }
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_time = s_fixedTime = 0;
            s_frame = 0;
            Time.deltaTime = 0f;
            Application.isPlaying = true;
            Random.InitState(1);
        }

        // One frame: Start, fixed steps, Update, coroutines and invokes, particle systems, LateUpdate.
        public static void Step(float seconds)
        {
            s_frame++;
            s_time += seconds;
            Time.deltaTime = seconds;
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (!Live(mb) || mb.m_started) continue;
                mb.m_started = true;
                if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            double step = Time.fixedDeltaTime;
            while (s_fixedTime + step <= s_time + 1e-9)
            {
                s_fixedTime += step;
                Time.deltaTime = Time.fixedDeltaTime;
                SendAll("FixedUpdate");
            }
            Time.deltaTime = seconds;
            SendAll("Update");
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.Owner.m_destroyed || !c.Owner.gameObject.activeInHierarchy) s_coroutines.Remove(c);
                else if (Due(c) && !c.Advance()) s_coroutines.Remove(c);
            }
            foreach (Coroutine c in s_invokes.ToArray())
            {
                if (!Due(c)) continue;
                s_invokes.Remove(c);
                if (!c.Owner.m_destroyed) Send(c.Owner, c.Method);
            }
            foreach (GameObject go in s_objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (ParticleSystem ps in go.m_components.OfType<ParticleSystem>()) ps.Simulate(seconds);
            SendAll("LateUpdate");
        }

        static bool Due(Coroutine c) => s_frame >= c.ResumeFrame && s_time >= c.ResumeAt - 1e-6;

        static bool Runs(MonoBehaviour mb) =>
            Application.isPlaying || mb.GetType().IsDefined(typeof(ExecuteInEditMode), true);

        static bool Live(MonoBehaviour mb) =>
            !mb.m_destroyed && mb.m_awoken && mb.enabled && mb.gameObject.activeInHierarchy && Runs(mb);

        static void SendAll(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (Live(mb) && mb.m_started) Send(mb, message);
        }

        internal static void RefreshActivation(Transform t)
        {
            foreach (MonoBehaviour mb in t.gameObject.m_components.OfType<MonoBehaviour>().ToArray()) Refresh(mb);
            foreach (Transform child in t.m_children.ToArray()) RefreshActivation(child);
        }

        // Awake the first time the object is active in the hierarchy, then OnEnable or OnDisable as it changes.
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.m_destroyed || !Runs(mb)) return;
            if (!mb.m_awoken && mb.gameObject.activeInHierarchy)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
            }
            bool on = mb.m_awoken && mb.enabled && mb.gameObject.activeInHierarchy;
            if (on == mb.m_enableSent) return;
            mb.m_enableSent = on;
            Send(mb, on ? "OnEnable" : "OnDisable");
        }

        // Calls the message on the most derived class that declares it, private ones too.
        internal static object Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            string key = type.FullName + ":" + message;
            if (!s_methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = type; t != typeof(MonoBehaviour) && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                s_methods[key] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
