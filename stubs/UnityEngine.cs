// Stand-in for the Unity engine: objects, GameObjects and components, coroutines, the clock and the
// few value types the plug-in uses. Engine is the stand-in's own player loop for the host's part:
// each Step advances the clock, calls Start and Update on live behaviours, resumes coroutines and
// then destroys what Object.Destroy marked, as Unity does at the end of a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => Engine.MarkForDestroy(obj);

        public static T FindObjectOfType<T>() where T : Object
        {
            return Engine.Live.OfType<T>().FirstOrDefault();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Unity calls Awake as the component is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Register(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T match && !c.destroyed)
                    return match;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    /// <summary>
    /// Unlike Unity, no physics runs in this stub. Velocity never moves the transform, and
    /// useGravity has no effect by itself.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; protected set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal int resumeFrame;
        internal object waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    /// <summary>
    /// Unlike Unity's Vector3, this struct has no == operator with its small tolerance. Comparisons
    /// such as Assert.Equal use the struct's exact field-by-field Equals.
    /// </summary>
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public static class Engine
    {
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> toDestroy = new List<Object>();
        private static int frame;

        internal static IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        internal static void Register(Component component)
        {
            components.Add(component);
            Call(component, "Awake");
        }

        internal static void MarkForDestroy(Object obj)
        {
            if (!ReferenceEquals(obj, null))
                toDestroy.Add(obj);
        }

        // Runs the player loop for the given game time, one frame of the given length at a time.
        public static void Run(float seconds, float frame = 0.02f)
        {
            for (float t = 0; t < seconds - frame / 2; t += frame)
                Step(frame);
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            frame++;

            // Unlike Unity, which calls Start only once a behaviour is enabled, this loop also
            // starts disabled behaviours. It never calls OnEnable or OnDisable.
            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().Where(b => !b.started).ToList())
            {
                b.started = true;
                Call(b, "Start");
            }

            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().ToList())
                if (!b.destroyed && b.enabled)
                    Call(b, "Update");

            foreach (Coroutine c in coroutines.ToList())
                Resume(c);
            coroutines.RemoveAll(c => c.done);

            foreach (Object obj in toDestroy.ToList())
            {
                obj.destroyed = true;
                if (obj is GameObject go)
                    go.components.ForEach(c => c.destroyed = true);
            }
            toDestroy.Clear();
            components.RemoveAll(c => c.destroyed);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Resume(coroutine);
            if (!coroutine.done)
                coroutines.Add(coroutine);
            return coroutine;
        }

        private static void Resume(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner.destroyed)
                {
                    c.done = true;
                    return;
                }
                if (Time.time < c.resumeAt || frame < c.resumeFrame
                    || c.waitingFor is Coroutine other && !other.done
                    || c.waitingFor is AsyncOperation op && !op.isDone)
                    return;
                c.waitingFor = null;

                IEnumerator top = c.stack.Peek();
                if (!top.MoveNext())
                {
                    c.stack.Pop();
                    c.done = c.stack.Count == 0;
                    continue;
                }

                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.resumeAt = Time.time + wait.seconds;
                        return;
                    case YieldInstruction instruction:
                        c.waitingFor = instruction;
                        return;
                    default:
                        c.resumeFrame = frame + 1;
                        return;
                }
            }
        }

        private static void Call(Component component, string method)
        {
            MethodInfo m = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                m?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"[Error  :     Engine] {component.GetType().Name}.{method}: {ex.InnerException}");
            }
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);

        public void Invoke() => listeners.ToList().ForEach(l => l());
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> call) => listeners.Add(call);

        public void Invoke(T value) => listeners.ToList().ForEach(l => l(value));
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        // The pointer's click on the button.
        public void OnPointerClick() => Press();

        /// <summary>
        /// Unlike Unity's Button, which ignores a click while it is inactive or not interactable,
        /// this stub always invokes onClick. Its OnPointerClick takes no event data.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Press()
        {
            onClick.Invoke();
        }
    }
}
