// Stand-in for the game engine's API (objects and behaviours), written for this project from what src/ calls,
// so that its components run outside their host; not the engine's code. The host's part builds objects
// (inactive first, to set fields before Awake), steps frames with Host.Step and reads Debug output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        string m_name;
        public virtual string name { get { return m_name; } set { m_name = value; } }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed, bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals compares references only in this stub, so a destroyed object is not Equals(null),
        /// unlike Unity, where Equals applies the same null rule as ==.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool m_activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Host.s_objects.Add(this);
        }

        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Host.RefreshActivation(transform);
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            if (c is MonoBehaviour mb)
            {
                Host.s_behaviours.Add(mb);
                Host.Refresh(mb);
            }
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        // As the editor sends OnValidate: to every behaviour on this object that has the method.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToArray())
                Host.Send(mb, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// This stub also returns components on inactive objects, while Unity's
        /// GetComponentInParent without includeInactive returns only components on active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.m_components.OfType<T>());
            foreach (Transform child in t.m_children) Collect(child, includeInactive, found);
        }
    }

    // Position and rotation only, no scale.
    public class Transform : Component
    {
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root => m_parent == null ? this : m_parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            Host.RefreshActivation(this);
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) Host.Refresh(mb);
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_enableSent, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { Owner = this, Routine = routine };
            if (c.Advance()) Host.s_coroutines.Add(c);
            return c;
        }

        public void Invoke(string methodName, float time)
        {
            Host.s_invokes.Add(new Coroutine { Owner = this, Method = methodName, ResumeAt = Host.s_time + time });
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal string Method;
        internal double ResumeAt;
        internal long ResumeFrame;

        // Runs to the next yield; false once the routine has finished.
        internal bool Advance()
        {
            if (!Routine.MoveNext()) return false;
            WaitForSeconds wait = Routine.Current as WaitForSeconds;
            // Any yielded value other than WaitForSeconds, a nested Coroutine included, waits just
            // one frame in this stub, whereas Unity waits for a yielded Coroutine to finish.
            ResumeAt = Host.s_time + (wait != null ? wait.m_seconds : 0f);
            ResumeFrame = Host.s_frame + 1;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public static class Time
    {
        public static float time => (float)Host.s_time;
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Fixed at 0.02 and read-only in this stub, while in Unity fixedDeltaTime can be set and
        /// 0.02 is only its default.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
    }

    public static class Application
    {
        // The host sets false for edit mode, where only [ExecuteInEditMode] behaviours get messages.
        public static bool isPlaying { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// Draw calls do nothing here.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        /// <summary>
        /// The bounds are dropped in this stub, where Unity keeps them in the attribute's min and
        /// max fields.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }
}
